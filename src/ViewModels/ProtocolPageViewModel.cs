/*
 * Binds the protocol page to SettingsHelper's protocol and OpenVPN transport, and sets a notice's
 * visibility from the Windows major version. Changing ActiveProtocol stores the setting, then
 * raises OnProtocolChange with the new value, then the property notice.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security;
using System.Windows;
using Calrivel.Networking;
using Calrivel.Resources;
using Calrivel.VPN;
using System.ComponentModel;
using Calrivel.Extensions;

namespace Calrivel.ViewModels
{
    class ProtocolPageViewModel : INotify, INotifyPropertyChanged
    {
        public StaticStrings AppStrings
        {
            get
            {
                return StaticStrings.GetInstance(this);
            }
        }

        public event Action<Protocols> OnProtocolChange;

        public ProtocolPageViewModel()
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




        public Visibility isNotWindows10
        {
            get
            {

                // Visible for any major version other than 10, e.g. 6; Collapsed when it is 10.
                if (Environment.OSVersion.Version.Major != 10)
                {

                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
            set
            {

            }
        }

        

        public Protocols ActiveProtocol {

            get
            {
                return SettingsHelper.Protocol;
            }
            set
            {
                // The setting is stored before OnProtocolChange runs, so handlers that read
                // SettingsHelper.Protocol already see the new value.
                SettingsHelper.Protocol = value;

                OnProtocolChange(value);
                OnPropertyChanged("ActiveProtocol");

            }
        }

        public Transports OpenVPNTransport
        {

            get
            {
                return SettingsHelper.Transport;
            }
            set
            {
                // Stores the transport and announces the change; unlike ActiveProtocol, no event
                // is raised.
                SettingsHelper.Transport = value;
                OnPropertyChanged("OpenVPNTransport");

            }
        }

    }
}
