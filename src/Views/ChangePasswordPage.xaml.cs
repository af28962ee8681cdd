/*
 * Code-behind for a page that forwards password box edits to its view model and raises back and
 * save events for a host to handle. Each change in either box pushes the current text into the
 * view model through handlePasswordChange or handleConfirmPasswordChange. Saving raises
 * OnSavePasswordClicked, then blanks both the view model and the boxes.
 */
using System.Windows.Controls;
using System;
using System.Windows;
using System.ServiceProcess;
using System.Security.Principal;
using Calrivel.ViewModels;
using Microsoft.AppCenter.Analytics;

namespace Calrivel.Views
{
    /// <summary>
    /// Interaction logic for ChangePasswordPage.xaml
    /// </summary>
    public partial class ChangePasswordPage : Page
    {
        /// <summary>
        /// Casts DataContext on every read, so a ChangePasswordViewModel must be set as the
        /// DataContext before any handler runs.
        /// </summary>
        private ChangePasswordViewModel viewModel { get { return (ChangePasswordViewModel)DataContext; } }

        public ChangePasswordPage()
        {
            InitializeComponent();
            FlowDirection = SettingsHelper.Pagedirection;
        }

        public event Action OnBackClicked;
        public event Action OnSavePasswordClicked;

        private void NavigationBar_BackButtonClicked(object sender, EventArgs e)
        {
            OnBackClicked();
        }

        private void PasswordTextBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            viewModel.handlePasswordChange(((PasswordBox)sender).Password);
        }

        private void ConfirmPasswordTextBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            viewModel.handleConfirmPasswordChange(((PasswordBox)sender).Password);
        }

        private void SavePasswordButton_Click(object sender, EventArgs e)
        {
            // The event fires before anything is cleared, so subscribers still see the entered
            // passwords in the view model.
            OnSavePasswordClicked();
            viewModel.Password = "";
            viewModel.ConfirmPassword = "";
            // PasswordBox.Password is not a bindable property, so the boxes are reset by hand to
            // match the emptied view model.
            passwordTextBox.Password = viewModel.Password;
            confirmPasswordTextBox.Password = viewModel.ConfirmPassword;
        }

    }
}
