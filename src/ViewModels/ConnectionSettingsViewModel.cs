/*
 * Binds the kill switch and BulletShield toggles to SettingsHelper, plus a free-text Hint and the
 * back-arrow image for the page direction. BulletShield depends on the kill switch: it reads as on
 * only when both settings are on, and switching the kill switch off also switches BulletShield off
 * through its own setter.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using Calrivel.Extensions;
using Calrivel.Networking;
using Calrivel.Resources;
using Calrivel.VPN;
using System.ComponentModel;

namespace Calrivel.ViewModels
{
    class ConnectionSettingsViewModel : INotify, INotifyPropertyChanged
    {
        private string hint;
        

        public string ArrowSource
        {
            get
            {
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


        public bool BulletShield
        {
            get
            {
                // A stored BulletShield of true still reads as false while KillSwitch is off.
                return SettingsHelper.BulletShield && SettingsHelper.KillSwitch;
            }
            set
            {
                // Turning BulletShield off calls WFPWrapper.UnblockInternet before the setting is
                // stored.
                if (value == false)
                {
                    WFPWrapper.UnblockInternet();
                }
                SettingsHelper.BulletShield = value;
                OnPropertyChanged("BulletShield");
            }
        }

        public string Hint
        {
            get { return hint; }
            set
            {
                hint = value;
                OnPropertyChanged("Hint");
            }
        }

        public bool KillSwitch
        {
            get
            {
                return SettingsHelper.KillSwitch;
            }
            set
            {
                SettingsHelper.KillSwitch = value;
                
                if(value == false)
                {
                    // Going through the BulletShield property rather than SettingsHelper runs its
                    // UnblockInternet call and raises its change notice.
                    BulletShield = false;
                }

                OnPropertyChanged("KillSwitch");
            }
        }

        public ConnectionSettingsViewModel()
        {


        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged([CallerMemberName]string property = "")
        {
            if (PropertyChanged != null)
            {
                // A change to AppStrings also announces ArrowSource first, so the arrow image is
                // re-read.
                if (property == "AppStrings")
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("ArrowSource"));
                }
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        //
        // Call this method instead of OnPropertyChanged when the
        // property is set to another value.
        // 
        protected bool SetProperty<T>(ref T field, T newValue, [CallerMemberName] string propertyName = null)
        {

            // Uses the type's default equality comparer; an equal value leaves the field alone,
            // raises nothing and returns false. Unlike OnPropertyChanged, it never adds the extra
            // ArrowSource notice.
            if (!EqualityComparer<T>.Default.Equals(field, newValue))
            {
                field = newValue;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                return true;
            }
            return false;
        }
    }
}
