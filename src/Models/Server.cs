/*
 * Holds one server's details and raises change notifications so bound views can update in place.
 * Only IsFavourite raises a notification from its own setter; the other settable properties stay
 * silent when assigned directly. copyServerFrom refreshes an existing instance from a newer one.
 * It raises a notification for each scalar property whose value differs, and always for the two
 * lists, so a caller can keep the same object while its data is replaced. Icon derives a relative
 * flag image path from CountryCode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Calrivel.Models
{
    public class Server : INotifyPropertyChanged
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string CountryCode { get; set; }
        private bool isFavorite;
        public bool IsFavourite
        {
            get
            {
                return isFavorite;
            }
            set
            {
                isFavorite = value;
                OnPropertyChanged("IsFavourite");
            }
        }
        public int Recommended { get; set; }
        public int IsAppDefault { get; set; }
        public int IsAvailable { get; set; }
        public string DnsName { get; set; }
        public int Status { get; set; }
        public List<string> Protocols { get; set; }
        public float Load { get; set; }
        public float Loadauto { get; set; }
        public float Loadrange { get; set; }
        public int OpenvpnTcpPort { get; set; }
        public int OpenvpnUdp { get; set; }
        public List<string> Tags { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Callers in this class pass names as strings. When it is called from inside a property
        /// without an argument, the caller-member attribute supplies that property's name.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string property = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        public string Icon
        {
            get
            {
                // For CountryCode "de" this gives "../Images/Flags/de.png". A null CountryCode
                // gives "../Images/Flags/.png", because string concatenation treats null as empty.
                return "../Images/Flags/" + CountryCode + ".png";
            }
        }

        /// <summary>
        /// Assigning IsFavourite goes through its setter and raises PropertyChanged, but no handler
        /// can be attached yet during construction. The last two arguments, available and
        /// app_default, fill IsAvailable and IsAppDefault. Protocols and Tags keep the caller's
        /// list objects.
        /// </summary>
        public Server(long ID, string Name, string Address, string CountryCode, bool IsFavourite, int Recommended, string DnsName, int Status, List<string> Protocols, float Load, float Loadauto, float Loadrange, int OpenvpnTcpPort, int OpenvpnUdp, List<string> Tags, int available, int app_default)
        {
            this.ID = ID;
            this.Name = Name;
            this.Address = Address;
            this.CountryCode = CountryCode;
            this.IsFavourite = IsFavourite;
            this.DnsName = DnsName;
            this.Status = Status;
            this.Protocols = Protocols;
            this.Load = Load;
            this.Recommended = Recommended;
            this.Loadauto = Loadauto;
            this.Loadrange = Loadrange;
            this.OpenvpnTcpPort = OpenvpnTcpPort;
            this.OpenvpnUdp = OpenvpnUdp;
            this.Tags = Tags;
            this.IsAvailable = available;
            this.IsAppDefault = app_default;
        }


        /// <summary>
        /// newserver must not be null, or the first member read throws. Each scalar is compared
        /// first, so unchanged values raise nothing. For example, a refresh that changes only Load
        /// from 0.4 to 0.7 raises "Load" plus the two list notifications.
        /// </summary>
        public void copyServerFrom(Server newserver)
        {
            if(this.ID != newserver.ID)
            {
                this.ID = newserver.ID;
                OnPropertyChanged("ID");
            }
            if (this.Name != newserver.Name)
            {
                this.Name = newserver.Name;
                OnPropertyChanged("Name");
            }
            if (this.Address != newserver.Address)
            {
                this.Address = newserver.Address;
                OnPropertyChanged("Address");
            }
            if (this.CountryCode != newserver.CountryCode)
            {
                this.CountryCode = newserver.CountryCode;
                OnPropertyChanged("CountryCode");
            }
            if(this.IsFavourite != newserver.IsFavourite)
            {
                this.IsFavourite = newserver.IsFavourite;
                OnPropertyChanged("IsFavourite");
            }
            if (this.Recommended != newserver.Recommended)
            {
                this.Recommended = newserver.Recommended;
                OnPropertyChanged("Recommended");
            }
            if(this.IsAppDefault != newserver.IsAppDefault)
            {
                this.IsAppDefault = newserver.IsAppDefault;
                OnPropertyChanged("IsAppDefault");
            }
            if (this.IsAvailable != newserver.IsAvailable)
            {
                this.IsAvailable = newserver.IsAvailable;
                OnPropertyChanged("IsAvailable");
            }
            if (this.DnsName != newserver.DnsName)
            {
                this.DnsName = newserver.DnsName;
                OnPropertyChanged("DnsName");
            }
            if(this.Status != newserver.Status)
            {
                this.Status = newserver.Status;
                OnPropertyChanged("Status");
            }
            if(this.Load != newserver.Load)
            {
                this.Load = newserver.Load;
                OnPropertyChanged("Load");
            }
            if (this.Loadauto != newserver.Loadauto)
            {
                this.Loadauto = newserver.Loadauto;
                OnPropertyChanged("Loadauto");
            }
            if (this.Loadrange != newserver.Loadrange)
            {
                this.Loadrange = newserver.Loadrange;
                OnPropertyChanged("Loadrange");
            }
            if (this.OpenvpnTcpPort != newserver.OpenvpnTcpPort)
            {
                this.OpenvpnTcpPort = newserver.OpenvpnTcpPort;
                OnPropertyChanged("OpenvpnTcpPort");
            }
            if (this.OpenvpnUdp != newserver.OpenvpnUdp)
            {
                this.OpenvpnUdp = newserver.OpenvpnUdp;
                OnPropertyChanged("OpenvpnUdp");
            }
            // The lists are not compared. The same list objects are assigned, so both servers then
            // share them, and "Protocols" and "Tags" are raised on every call.
            this.Protocols = newserver.Protocols;
            OnPropertyChanged("Protocols");
            this.Tags = newserver.Tags;
            OnPropertyChanged("Tags");
        }
    }
}
