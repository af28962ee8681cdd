/*
 * Turns the account page's clicks into events for a host to act on: back, password and sign-out
 * are only raised, while the member account page is opened directly in the browser.
 */
using System;
using System.Diagnostics;
using System.Windows.Controls;
using Calrivel.ViewModels;

namespace Calrivel.Views
{
    public partial class AccountPage : Page
    {
        private AccountViewModel viewModel => (AccountViewModel)DataContext;
        public event Action OnPasswordClicked;
        public event Action OnBackClicked;
        public event Action OnSignOutClicked;

        public AccountPage()
        {

            InitializeComponent();
            FlowDirection = SettingsHelper.Pagedirection;
        }

        private void NavigationBar_BackButtonClicked(object sender, EventArgs e)
        {
            OnBackClicked.Invoke();
        }

        private void NavigationButton_PasswordButtonClicked(object sender, EventArgs e)
        {
            OnPasswordClicked.Invoke();
        }

        private void NavigationButton_AccountButtonClicked(object sender, EventArgs e)
        {
            // UseShellExecute lets the shell hand the address to the default browser; without it
            // Process.Start on .NET Core tries to run the address as an executable.
            Process.Start(new ProcessStartInfo("https://vpnprovider.example/account/member") { UseShellExecute = true });
        }

        private void SignOutClicked(object sender, EventArgs e)
        {
            OnSignOutClicked.Invoke();
        }
    }
}
