/*
 * Backs a settings page with the back-arrow image for the page direction, the quick launch toggle
 * stored in SettingsHelper and a version label. An AppStrings change also announces ArrowSource.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using Calrivel.Resources;
using System.ComponentModel;
using Calrivel.Extensions;

namespace Calrivel.ViewModels
{
    class SettingsViewModel : INotify, INotifyPropertyChanged
    {
        

        public string ArrowSource
        {
            get
            {
                // RTL pages get the right-pointing image, all others the left one.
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
        
        public bool QuickLaunchEnabled
        {
            get
            {
                return SettingsHelper.QuickLaunchEnabled;

            }
            set
            {
                SettingsHelper.QuickLaunchEnabled = value;
                OnPropertyChanged("QuickLaunchEnabled");

            }
        }

        public string ApplicationVersion
        {
            get
            {
                // Built on each read as "v" followed by App.GetVersionString().
                return "v" + App.GetVersionString();
            }
            set
            {

                // The assigned value is ignored; assigning only raises the ApplicationVersion
                // notice so the getter is read again.
                OnPropertyChanged("ApplicationVersion");
            }
        }

        
        
        
        public SettingsViewModel()
        {
            


        }
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged([CallerMemberName]string property = "")
        {
            if (PropertyChanged != null)
            {
                // ArrowSource is announced before AppStrings itself.
                if(property == "AppStrings")
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("ArrowSource"));
                }
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
    }
}
