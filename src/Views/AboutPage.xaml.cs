/*
 * Relays the page's back and check-for-update clicks to subscribers through two events, leaving
 * navigation to the host, and opens the support site in the default browser itself.
 */
using System;
using System.Diagnostics;
using System.Windows.Controls;
using Calrivel.ViewModels;

namespace Calrivel.Views
{
    public partial class AboutPage : Page
    {
        private AboutViewModel viewModel => (AboutViewModel)DataContext;
        public event Action OnCheckUpdateClicked;
        public event Action OnBackClicked;

        public AboutPage()
        {
            InitializeComponent();
            
            // Read once at construction, so a later change to the shared direction setting does
            // not reach an already built page.
            FlowDirection = SettingsHelper.Pagedirection;
        }

        private void NavigationBar_BackButtonClicked(object sender, EventArgs e)
        {
            OnBackClicked.Invoke();
        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            OnCheckUpdateClicked.Invoke();
        }

        private void SupportHyperlink_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://support.vpnprovider.example/") { UseShellExecute = true });
        }
    }
}
