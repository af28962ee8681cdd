/*
 * Code-behind of the sign-in page. It passes the password box's text to its view-model, starts a
 * sign-in only when the view-model's checks allow it, and turns the sign-up and forgot-password
 * clicks into events for others to handle.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Calrivel.ViewModels;

namespace Calrivel.Views
{
    public partial class LoginPage : Page
    {
        /// <summary>
        /// This is cast anew on each use, so DataContext must already hold a LoginViewModel
        /// whenever a handler runs.
        /// </summary>
        private LoginViewModel viewModel => (LoginViewModel)DataContext;

        public event Action OnSignUpClicked;
        public event Action OnForgotPasswordClicked;

        public LoginPage()
        {
            InitializeComponent();
            FlowDirection = SettingsHelper.Pagedirection;
        }

        private void PasswordTextBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            viewModel.handlePasswordChange(passwordTextBox.Password);
        }

        /// <summary>
        /// Signs in only with a valid e-mail and password, and not while a sign-in runs.
        /// </summary>
        private void SignInButton_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.IsEmailValid && viewModel.IsPasswordValid && !viewModel.IsSigningIn)
                viewModel.SignInClickedAsync();
        }

        private void SignUp_Click(object sender, RoutedEventArgs e)
        {
            OnSignUpClicked?.Invoke();
        }

        private void ForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            OnForgotPasswordClicked?.Invoke();
        }
    }
}
