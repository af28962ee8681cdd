/*
 * Code-behind of the mini view's server list. It turns tree selection and the back, options and
 * favourite clicks into events, and can clear the whole tree's selection.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Calrivel.Models;

namespace Calrivel.Views
{
    /// <summary>
    /// The server list of the mini view.
    /// </summary>
    public partial class MiniSelectLocationPage : Page
    {
        public event Action OnBackClicked;
        public event Action<long> OnSelectionChange;
        public event Action<Page> OnOptionsClick;
        public event Action OnFavoritesChange;

        public MiniSelectLocationPage()
        {
            InitializeComponent();
            FlowDirection = SettingsHelper.Pagedirection;
        }

        public void DeselectAll()
        {
            Deselect(locationsListing);
        }

        /// <summary>
        /// Recurses through generated containers only. ContainerFromItem gives null for an item
        /// whose TreeViewItem has not been created, as can happen under a branch never expanded, so
        /// that item and everything below it are skipped.
        /// </summary>
        private void Deselect(ItemsControl parent)
        {
            foreach (object item in parent.Items)
            {
                if (parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem container)
                {
                    container.IsSelected = false;
                    Deselect(container);
                }
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            OnBackClicked?.Invoke();
        }

        private void OptionsButton_Click(object sender, RoutedEventArgs e)
        {
            OnOptionsClick?.Invoke(this);
        }

        private void LocationsListing_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Only a Server node raises the event. The null NewValue that follows a deselection is
            // ignored, so DeselectAll raises nothing.
            if (e.NewValue is Server server)
                OnSelectionChange?.Invoke(server.ID);
        }

        private void Favorite_Click(object sender, RoutedEventArgs e)
        {
            OnFavoritesChange?.Invoke();
        }
    }
}
