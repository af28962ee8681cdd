/*
 * Backs the IP check page: back and go-to-connect clicks are raised as events for the host, while
 * retry calls the bound view model directly to look up the public address again.
 */
using System;
using System.Windows.Controls;
using Calrivel.ViewModels;

namespace Calrivel.Views
{
    public partial class IPCheckPage : Page
    {
        private IPCheckViewModel viewModel => (IPCheckViewModel)DataContext;
        public event Action OnBackClicked;
        public event Action OnHomeClicked;
        public event Action OnIPCheckClicked;

        public IPCheckPage()
        {
            InitializeComponent();
            FlowDirection = SettingsHelper.Pagedirection;
        }

        private void NavigationBar_BackButtonClicked(object sender, EventArgs e)
        {
            OnBackClicked.Invoke();
        }

        private void ButtonGotoConnect_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            OnHomeClicked.Invoke();
        }

        private void ButtonRetry_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Reached through DataContext, so an IPCheckViewModel must be bound before retry is
            // clicked.
            viewModel.GetPublicIP();
        }
    }
}
