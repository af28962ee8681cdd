/*
 * Looks up the machine's public address and location for an IP check view, including whether that
 * address belongs to one of the app's servers. GetPublicIP runs the lookup on a thread-pool task
 * and writes each result through its property setter, so every field raises its own notice. The
 * Visibility properties derive from two flags: gotipinfo, true only after a successful lookup, and
 * isprotected, true when the public address matches a server in SettingsHelper.ServersList.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using Calrivel.Models;
using Calrivel.Networking;
using Calrivel.Resources;
using System.ComponentModel;
using Calrivel.Extensions;

namespace Calrivel.ViewModels
{
    class IPCheckViewModel : INotify, INotifyPropertyChanged
    {
        /// <summary>
        /// Cleared at the start of each lookup and set only on success, so SplitTunnelingWarning
        /// and DebugMode stay collapsed while loading and after a failure.
        /// </summary>
        private bool gotipinfo = false;
        /// <summary>
        /// Has no property setter; after changing it, GetPublicIP raises IsProtected and
        /// IsNotProtected by hand.
        /// </summary>
        private bool isprotected = false;
        public StaticStrings AppStrings
        {
            get
            {
                return StaticStrings.GetInstance(this);
            }
        }

        private List<localpublicpair> ipList;
        private string message = "";
        private bool loading = false;
        private string countryFlag;
        private string country;
        private string city;
        private string publicIP;

        public IPCheckViewModel()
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

        public Visibility SplitTunnelingWarning
        {
            get
            {
                // Shown only when split tunneling is on, a lookup has succeeded and the connection
                // state is Connected; any one failing collapses it.
                if (!SettingsHelper.SplitTunnelingEnabled || !gotipinfo || SettingsHelper.ConnectionState != VPN.ConnectionStates.Connected)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public void GetPublicIP()
        {
            Task.Run(() =>
            {

                Loading = true;
                // Reset before the request so that a failed lookup cannot leave the previous
                // success in place.
                gotipinfo = false;
                
                // GeoIP is called synchronously inside the task; a null result is treated as a
                // failed lookup.
                LocationInformation location = ApiManager.GeoIP();
                if (location != null)
                {
                    Loading = false;
                    gotipinfo = true;
                    // Clears any failure message left by an earlier lookup.
                    Message = "";
                    CountryFlag = Models.Country.getIcon(location.countryCode);
                    Country = location.country;
                    PublicIP = location.ipAddress;
                    City = location.city;
                    IPList = location.socketbinds;
                    // Reset before the scan so each new address is judged afresh; the first server
                    // whose trimmed ip_address equals the trimmed public address sets it, so a
                    // stray leading or trailing space on either side still matches.
                    isprotected = false;
                    foreach (Serverinfo s in SettingsHelper.ServersList)
                    {
                        if (s.ip_address.Trim() == location.ipAddress.Trim())
                        {
                            isprotected = true;
                            break;
                        }
                    }

                    OnPropertyChanged("IsProtected");
                    OnPropertyChanged("IsNotProtected");
                }
                else
                {
                    // On failure, an earlier lookup's protection and flag no longer hold.
                    Loading = false;
                    isprotected = false;
                    CountryFlag = null;
                    Country = "";
                    PublicIP = "";
                    City = "";
                    IPList = null;
                    Message = StaticStrings.IP_CHECK_FAILED;
                    OnPropertyChanged("IsProtected");
                    OnPropertyChanged("IsNotProtected");
                }

                // Both depend on gotipinfo, which this run has just changed, so they are announced
                // on either path.
                OnPropertyChanged("SplitTunnelingWarning");
                OnPropertyChanged("DebugMode");
            });
        }

        public Visibility IsProtected
        {
            get
            {
                // IsProtected and IsNotProtected are always opposite values of the same flag.
                if (!isprotected)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public Visibility IsNotProtected
        {
            get
            {
                if (!isprotected)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        public Visibility DebugMode
        {
            get
            {
                // Needs both the debug setting and a successful lookup.
                if (!SettingsHelper.DebugMode || !gotipinfo)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public List<localpublicpair> IPList
        {
            get
            {
                return ipList;
            }
            set
            {
                ipList = value;
                OnPropertyChanged("IPList");
            }
        }

        public string Message
        {
            get
            {
                return message;
            }
            set
            {
                message = value;
                OnPropertyChanged("Message");
            }
        }

        public bool Loading
        {
            get
            {
                return loading;
            }
            set
            {
                loading = value;
                OnPropertyChanged("Loading");
            }
        }

        public string CountryFlag
        {
            get
            {
                return countryFlag;
            }
            set
            {
                countryFlag = value;
                OnPropertyChanged("CountryFlag");
            }
        }

        public string Country
        {
            get
            {
                return country;
            }
            set
            {
                country = value;
                OnPropertyChanged("Country");
            }
        }

        public string City
        {
            get
            {
                return city;
            }
            set
            {
                city = value;
                OnPropertyChanged("City");
            }
        }

        public string PublicIP
        {
            get
            {
                return publicIP;
            }
            set
            {
                publicIP = value;
                OnPropertyChanged("PublicIP");
            }
        }

    }
}
