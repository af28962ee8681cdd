/*
 * Exposes read-only text for an about view: the about body and a version line, each built on
 * demand from StaticStrings constants, while AppStrings passes this view model to
 * StaticStrings.GetInstance.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Calrivel.Resources;
using System;
using Calrivel.Extensions;

namespace Calrivel.ViewModels
{
    class AboutViewModel : INotify, INotifyPropertyChanged
    {

        public AboutViewModel()
        {

        }

        public StaticStrings AppStrings
        {
            get
            {
                return StaticStrings.GetInstance(this);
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



        public string AboutText
        {
            get
            {
                // Every "{b}" marker becomes a newline, so "One{b}Two" is shown as two lines.
                return StaticStrings.ABOUT_TEXT.Replace("{b}","\n");
            }
            
        }

        public string GetVersion
        {
            get
            {
                // The StaticStrings version constant, one space, then whatever
                // App.GetVersionString returns.
                return StaticStrings.CURRENT_APPLICATION_VERSION+" "+App.GetVersionString();
            }
        }



    }
}
