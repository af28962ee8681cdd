/*
 * Holds the sign-in form state. Setting Email or Password re-runs Validator and updates
 * IsEmailValid or IsPasswordValid, and every setter raises PropertyChanged for bindings.
 * PasswordChar is derived from Password, so Password and ShowPassword raise it as well.
 * SignInClickedAsync sets IsSigningIn and passes the credentials to ApiManager.CheckLogin on a
 * thread-pool task.
 */
using Calrivel.Extensions;
using Calrivel.Networking;
using Calrivel.Resources;
using Calrivel.Views;
using System;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Calrivel.ViewModels
{
    internal class LoginViewModel : INotify, INotifyPropertyChanged
    {
        public event Action OnSignedIn;
        public event Action <string> OnFailedSignIn;

        public StaticStrings AppStrings => StaticStrings.GetInstance(this);

        private string passwordChar = "●";
        public string PasswordChar { 
            // This ignores the stored field and shows a dot only when the password has
            // non-whitespace text. Before any password is entered, Password is null and no dot
            // shows.
            get => (Password?.Trim().Length > 0) ? "●" : " ";
            set {
                // The getter never reads this field. Setting the property only raises the change.
                passwordChar = value;
                OnPropertyChanged();
            } 
        }

        private bool showPassword = false;
        public bool ShowPassword { 
            get => showPassword;
            set { 
                showPassword = value;
                OnPropertyChanged();
                // PasswordChar is raised too, so the bound view re-reads the dot.
                OnPropertyChanged(nameof(PasswordChar));
            } 
        }

        /// <summary>
        /// Takes a password string from the view and routes it through Password, so validation and
        /// notifications run.
        /// </summary>
        public void handlePasswordChange(string password)
        {
            Password = password;
        }


        string email;
        public string Email { 
            get => email;
            set { 
                email = value; 
                // Validity is updated before Email's own change is raised, so a binding reacting
                // to Email already sees the new IsEmailValid.
                IsEmailValid = Validator.IsEmailValid(value); 
                OnPropertyChanged();
            }
        }

        string password;

        public string Password { 
            get => password;
            set {
                password = value; 
                IsPasswordValid = Validator.IsPasswordValid(value);
                OnPropertyChanged();
                OnPropertyChanged(nameof(PasswordChar));
            }
        }

        public LoginViewModel(){

        }

        bool isSigningIn;
        public bool IsSigningIn {
            get => isSigningIn;
            set
            {
                isSigningIn = value;
                OnPropertyChanged();
            }
        }

        bool isEmailValid;
        public bool IsEmailValid { 
            get => isEmailValid;
            set
            {
                isEmailValid = value;
                OnPropertyChanged();
            }
        }

        bool isPasswordValid;
        public bool IsPasswordValid { 
            get => isPasswordValid;
            set
            {
                isPasswordValid = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged([CallerMemberName]string property = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        public async void SignInClickedAsync()
        {
            IsSigningIn = true;
            // CheckLogin starts on a thread-pool task that is not awaited, so the method returns
            // at once with IsSigningIn left true.
            Task.Run(() => { ApiManager.CheckLogin(Email, Password); });
        }
    }
}
