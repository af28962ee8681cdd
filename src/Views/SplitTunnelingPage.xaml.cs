/*
 * Shows the split tunneling settings page and passes its back, add, remove and save clicks to
 * subscribers through its events instead of acting on them itself. The constructor adds a Ctrl+A
 * toggle to the application list. It then decides whether the enable checkbox can be used, from
 * driverServiceExist() and the connection state passed in. Callers can change that later through
 * the two public methods.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Calrivel.ViewModels;
using Calrivel.VPN;
using static Calrivel.Networking.WFPWrapper;
using Calrivel.Networking;
using System.Linq;
using Calrivel.Resources;

namespace Calrivel.Views
{
    public partial class SplitTunnelingPage : Page
    {
        public event Action OnBackClicked;
        public event Action<Page> OnAddApplicationClicked;
        public event Action<IList> OnRemoveApplicationClicked;
        public event Action OnSaveClicked;

        /// <summary>
        /// The cast runs on each access, so DataContext must be a SplitTunnelingViewModel whenever
        /// the select-all handler runs.
        /// </summary>
        private SplitTunnelingViewModel viewModel => (SplitTunnelingViewModel)DataContext;

        public SplitTunnelingPage(ConnectionStates connectionState)
        {
            InitializeComponent();
            FlowDirection = SettingsHelper.Pagedirection;

            ApplicationsList.InputBindings.Add(
                new KeyBinding(ApplicationCommands.SelectAll,
                    new KeyGesture(Key.A, ModifierKeys.Control)));
            ApplicationsList.CommandBindings.Add(
                new CommandBinding(
                    ApplicationCommands.SelectAll, (_sender, _e) =>
                    {
                        // Ctrl+A toggles the selection: with 3 applications and all 3 selected it
                        // clears the selection, otherwise it selects every item.
                        if (ApplicationsList.SelectedItems.Count == viewModel.Applications.Count)
                        {
                            ApplicationsList.UnselectAll();
                            return;
                        }

                        ApplicationsList.SelectAll();
                    }
                ));
            
            // Because both toggle methods below do nothing when driverServiceExist() returns
            // false, this driver tooltip stays in place whatever the connection state.
            if (!driverServiceExist())
            {
                EnableSplitTunnelingCheckbox.IsEnabled = false;
                EnableSplitTunnelingCheckbox.ToolTip = StaticStrings.DRIVER_NOT_INSTALLED;
            }

            if (connectionState == ConnectionStates.Connected || connectionState == ConnectionStates.Connecting)
            {
                DisableSplitTunnelingButton();
                return;
            }

            // Any other connection state leaves the checkbox as set above.
            if (connectionState == ConnectionStates.Disconnected)
            {
                EnableSplitTunnelingButton();
                return;
            }
        }

        public void DisableSplitTunnelingButton ()
        {
            if (driverServiceExist())
            { 
                EnableSplitTunnelingCheckbox.IsEnabled = false;
            EnableSplitTunnelingCheckbox.ToolTip = StaticStrings.CANNOT_CHANGE_WHILE_CONNECTED;
            }
        }

        public void EnableSplitTunnelingButton()
        {
            if (driverServiceExist())
            { 

                EnableSplitTunnelingCheckbox.IsEnabled = true;
            EnableSplitTunnelingCheckbox.ToolTip = null;
        }
        }

        private void NavigationBar_BackButtonClicked(object sender, EventArgs e) => OnBackClicked();

        private void AddApplication_ButtonClicked(object sender, EventArgs e) => OnAddApplicationClicked(this);

        /// <summary>
        /// Subscribers receive the list's SelectedItems collection itself.
        /// </summary>
        private void RemoveApplication_ButtonClicked(object sender, EventArgs e) => OnRemoveApplicationClicked(ApplicationsList.SelectedItems);

        private void Save_ButtonClicked(object sender, EventArgs e) => OnSaveClicked();
}
}
