/*
 * Shows the account's email and plan, read live from SettingsHelper, and picks a back-arrow image
 * by page direction. The constructor turns SettingsHelper's username and plan change events into
 * change notices for Email and Plan, so the getters are re-read instead of values being cached
 * here.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using Calrivel.Networking;
using Calrivel.Resources;
using System.ComponentModel;
using Calrivel.Extensions;

namespace Calrivel.ViewModels
{
    class AccountViewModel : INotify, INotifyPropertyChanged
    {

        public AccountViewModel()
        {
            // The lambda ignores the new username and only raises a notice; Email then reads
            // SettingsHelper.Username again.
            SettingsHelper.OnUsernameChange += (username) =>
              {
                  OnPropertyChanged("Email");
              };

            SettingsHelper.OnPlanChange += (plan) =>
            {
                OnPropertyChanged("Plan");
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged([CallerMemberName]string property = "")
        {
            if (PropertyChanged != null)
            {
                // A change to AppStrings also announces ArrowSource, ahead of AppStrings itself,
                // so the arrow image is re-read along with the strings.
                if (property == "AppStrings")
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("ArrowSource"));
                }
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        public string ArrowSource
        {
            get
            {
                // RTL pages get the right-pointing image; every other direction gets the left one.
                if (SettingsHelper.Pagedirection == SettingsHelper.PageDirection.RTL)
                {
                    return "../Images/Application/RightArrow2.png";
                }
                return "../Images/Application/LeftArrow2.png";
            }
        }

        public StaticStrings AppStrings
        {
            get
            {
                return StaticStrings.GetInstance(this);
            }
        }

        public string Email
        {
            get
            {
                return SettingsHelper.Username;
            }
        }

        public string Password
        {
            get
            {
                // Always an empty string; no password is held by this view model.
                return "";
            }
        }

        public string Plan
        {
            get
            {
                return SettingsHelper.Plan;
            }
        }

    }

}
