/*
 * Forwards the settings page's back and reset-prompts clicks to subscribers through two events;
 * the page itself changes no settings.
 */
using System;
using System.Windows.Controls;
using Calrivel.ViewModels;

namespace Calrivel.Views
{
    /// <summary>
    /// Interaction logic for GeneralSettingsPage.xaml
    /// </summary>
    public partial class GeneralSettingsPage : Page
    {
        /// <summary>
        /// Casts on every read, so a DataContext of any other type throws InvalidCastException.
        /// </summary>
        private GeneralSettingsViewModel viewModel => (GeneralSettingsViewModel)DataContext;
        
        public event Action OnBackClicked;
        public event Action OnResetPromptsClicked;

        public GeneralSettingsPage()
        {
            InitializeComponent();
            // Set after InitializeComponent so the shared direction setting overrides whatever the
            // XAML declared.
            FlowDirection = SettingsHelper.Pagedirection;
        }

        private void NavigationBar_BackButtonClicked(object sender, EventArgs e)
        {
            OnBackClicked.Invoke();
        }

        private void ResetPromptsButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            OnResetPromptsClicked.Invoke();
        }
    }
}
