/*
 * Holds a new password and its confirmation while the user types, keeps validity flags for both in
 * step, and sends the password to the server. Each setter recomputes the flags and raises notices,
 * so input should go through the properties or the two handle methods rather than the fields.
 * SavePasswordClickedAsync sends Password as it is at call time, marks IsSaving meanwhile and
 * reports through OnPasswordSave or OnFailedPasswordSave.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security;
using System.Windows;
using Calrivel.Networking;
using Calrivel.Resources;
using System.ComponentModel;
using Calrivel.Extensions;

namespace Calrivel.ViewModels
{
    class ChangePasswordViewModel : INotify, INotifyPropertyChanged
    {
        private string password;
        private string confirmPassword;
        private bool isSaving;
        private bool isPasswordValid;
        /// <summary>
        /// Three-state confirmation result: 0 while the confirmation is null or empty, 1 when it
        /// matches Password, 2 when it does not.
        /// </summary>
        private int isPasswordConfirmValid;
        /// <summary>
        /// Raised with the success or failure text once the server has answered.
        /// </summary>
        public event Action<string> OnPasswordSave;
        /// <summary>
        /// Raised with the exception message when the save request throws.
        /// </summary>
        public event Action<string> OnFailedPasswordSave;

        public StaticStrings AppStrings
        {
            get
            {
                return StaticStrings.GetInstance(this);
            }
        }

        public void handlePasswordChange(string password)
        {
            Password = password;

        }

        public void handleConfirmPasswordChange(string confirmpassword)
        {
            ConfirmPassword = confirmpassword;

        }

        public ChangePasswordViewModel()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged([CallerMemberName]string property = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        public string Password {
            get { return password;  }
            set {

                password = value;

                IsPasswordValid = Validator.IsPasswordValid(value);

                // Editing Password can turn an earlier match into a mismatch, so the confirm state
                // is re-derived: with confirmation "abc1", setting Password to "abc1" gives 1,
                // then "abc2" gives 2. Here a match alone gives 1; the ConfirmPassword setter also
                // needs Validator to accept the value.
                if (ConfirmPassword == null)
                {
                    IsPasswordConfirmValid = 0;
                }
                else if (ConfirmPassword.Length == 0)
                {
                    IsPasswordConfirmValid = 0;
                }
                else if (String.Compare(ConfirmPassword, Password) == 0)
                {
                    IsPasswordConfirmValid = 1;
                }
                else
                {
                    IsPasswordConfirmValid = 2;
                }


                OnPropertyChanged("Password");
            }
        }

        public string ConfirmPassword
        {
            get { return confirmPassword; }
            set
            {
                confirmPassword = value;

                // Empty input gives 0; 1 needs the text to equal Password and pass Validator, so a
                // matching but rejected entry gets 2, as does any other text.
                if (ConfirmPassword.Length == 0)
                {
                    IsPasswordConfirmValid = 0;
                }
                else if (String.Compare(ConfirmPassword, Password) == 0 && Validator.IsPasswordValid(value))
                {
                    IsPasswordConfirmValid = 1;
                }
                else
                {
                    IsPasswordConfirmValid = 2;
                }
                OnPropertyChanged("ConfirmPassword");
            }
        }

        /// <summary>
        /// True while a save request is running.
        /// </summary>
        public bool IsSaving
        {
            get { return isSaving; }
            set
            {
                isSaving = value;
                OnPropertyChanged("IsSaving");
            }
        }

        public bool IsPasswordValid
        {
            get { return isPasswordValid; }
            set
            {
                isPasswordValid = value;
                OnPropertyChanged("IsPasswordValid");
            }
        }

        public int IsPasswordConfirmValid
        {
            get { return isPasswordConfirmValid; }
            set
            {
                isPasswordConfirmValid = value;
                OnPropertyChanged("IsPasswordConfirmValid");
            }
        }

        public async void SavePasswordClickedAsync()
        {
            

            IsSaving = true;

            try
            {
                Dictionary<string, object> res = await ApiManager.SetPasswordAsync(Password);

                object success;
                // The response must hold a "success" entry that is itself a dictionary with a
                // "status" entry; an exception while reading it is handled by the catch below like
                // a failed request.
                res.TryGetValue("success", out success);

                object status;
                ((Dictionary<string, object>)success).TryGetValue("status", out status);


                // Only the status "updated" counts as saved; any other status, including none,
                // reports the failure text through the same OnPasswordSave event.
                if ((String)status == "updated")
                {
                    OnPasswordSave?.Invoke(StaticStrings.PASSWORD_SAVE_SUCCESS);
                }
                else
                {
                    OnPasswordSave?.Invoke(StaticStrings.PASSWORD_SAVE_FAILED);
                }



            }
            catch (Exception exception)
            {
                OnFailedPasswordSave?.Invoke(exception.Message);
            }
            finally
            {
                // Runs on success, failure and exception alike, so IsSaving is reset once the
                // request ends.
                IsSaving = false;
            }
                
                
            
        }

    }
}
