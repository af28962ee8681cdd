using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Calrivel.Models;

namespace Calrivel.CustomControls
{
    /// <summary>
    /// A titled list of servers on the location page (favourites, recent, recommended or a tag).
    /// It hides itself while it has no servers; a click on the title folds the list.
    /// </summary>
    public partial class LocationsSection : UserControl
    {
        public static readonly DependencyProperty serversList = DependencyProperty.Register("ServersList", typeof(ObservableCollection<Server>), typeof(LocationsSection));
        public static readonly DependencyProperty title = DependencyProperty.Register("Title", typeof(string), typeof(LocationsSection));

        public event Action OnFavoriteChanged;
        public event Action<long> OnServerSelect;

        public LocationsSection()
        {
            InitializeComponent();
        }

        public ObservableCollection<Server> ServersList
        {
            get => (ObservableCollection<Server>)GetValue(serversList);
            set => SetValue(serversList, value);
        }

        public string Title
        {
            get => (string)GetValue(title);
            set => SetValue(title, value);
        }

        public bool IsExpanded => listBox.Visibility == Visibility.Visible;

        /// <summary>
        /// Whether the section shows, that is, whether it has servers.
        /// </summary>
        public static bool GetVisibility(LocationsSection section)
        {
            return section.listBox.HasItems;
        }

        private void SectionHeader_MouseDown(object sender, MouseButtonEventArgs e)
        {
            listBox.Visibility = IsExpanded ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Server_MouseDown(object sender, MouseButtonEventArgs e)
        {
            OnServerSelect?.Invoke(((Server)((FrameworkElement)sender).DataContext).ID);
        }

        private void Favorite_Click(object sender, RoutedEventArgs e)
        {
            OnFavoriteChanged?.Invoke();
        }
    }
}
