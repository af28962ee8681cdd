/*
 * Code-behind for the connection settings page. It raises events for back, VPN protocols and split
 * tunneling navigation, and it can turn off the kill switch option when a driver service is
 * absent.
 */
using Calrivel.Networking;
using Calrivel.ViewModels;
using System;
using System.Windows.Controls;
using System.Windows;
using Microsoft.AppCenter.Analytics;
using Calrivel.CustomControls;

namespace Calrivel.Views
{
    /// <summary>
    /// Interaction logic for ConnectionSettingsPage.xaml
    /// </summary>
    public partial class ConnectionSettingsPage : Page
    {
        private ConnectionSettingsViewModel viewModel { get { return (ConnectionSettingsViewModel)DataContext; } }

        public event Action OnVPNProtocolsClicked;
        public event Action OnSplitTunnelingClicked;

        private void NavigationButton_SplitTunnelingButtonClicked(object sender, EventArgs e)
        {
            OnSplitTunnelingClicked();
        }

        private void NavigationButton_VPNProtocolsButtonClicked(object sender, EventArgs e)
        {
            OnVPNProtocolsClicked();
        }

        public event Action OnBackClicked;

        public ConnectionSettingsPage()
        {
            InitializeComponent();
            FlowDirection = SettingsHelper.Pagedirection;
        }

        /// <summary>
        /// Needs the DataContext to be set before it is called. When
        /// WFPWrapper.driverServiceExist() returns false, the kill switch checkbox is disabled, the
        /// view model's KillSwitch is forced off and a hint is shown. When it returns true nothing
        /// changes, so an earlier disabled state is not restored.
        /// </summary>
        public void CheckForDriver()
        {
            if (!WFPWrapper.driverServiceExist())
            {
                killSwitchCheckBox.IsEnabled = false;
                viewModel.KillSwitch = false;
                viewModel.Hint = "Driver not installed";
            }
        }

        private void NavigationBar_BackButtonClicked(object sender, EventArgs e)
        {
            OnBackClicked();
        }
    }
}
