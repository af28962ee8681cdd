/*
 * Code-behind for the protocol selection page. It raises OnBackClicked for navigation and, at
 * construction, disables the OpenVPN option with a tooltip when SettingsHelper.EnableOpenVPN is
 * false.
 */
using System;
using System.Windows;
using Calrivel.ViewModels;
using Calrivel.Networking;
using Calrivel.Resources;
using Microsoft.AppCenter.Analytics;

namespace Calrivel.Views
{
    /// <summary>
    /// Interaction logic for ProtocolPage.xaml
    /// </summary>
    public partial class ProtocolPage
    {
        private ProtocolPageViewModel viewModel { get { return (ProtocolPageViewModel)DataContext; } }

        public event Action OnBackClicked;

        public ProtocolPage()
        {
            InitializeComponent();
            FlowDirection = SettingsHelper.Pagedirection;

            // Checked once in the constructor, so later changes to EnableOpenVPN do not affect a
            // page that already exists.
            if (!SettingsHelper.EnableOpenVPN)
            {
                openVPN.IsEnabled = false;
                openVPN.ToolTip = StaticStrings.TAP_ADPATER_NOT_INSTALLED;
            }
        }

        private void NavigationBar_BackButtonClicked(object sender, EventArgs e)
        {
            OnBackClicked();
        }
    }
}
