/*
 * Holds the support request form's state: subject, body, whether to attach a log, an attached
 * image path and a flag for a submit in progress. Each property stores its value and raises its
 * own change notice; nothing in this class sends the request.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using Calrivel.Networking;
using Calrivel.Resources;
using System.ComponentModel;
using System.IO;
using Calrivel.Extensions;

namespace Calrivel.ViewModels
{
    class SupportRequestViewModel : INotify, INotifyPropertyChanged
    {
        bool reportSubmitOngoing = false;
        /// <summary>
        /// Starts as true, so the log is attached unless turned off.
        /// </summary>
        bool attachLog = true;
        /// <summary>
        /// Public field holding the full path; AttachedImage shows only its file name.
        /// </summary>
        public String attachedImage = "";
        String body = "";
        String subject = "";


        public SupportRequestViewModel()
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


        public bool AttachLog {
            get { return attachLog; }
            set
            {
                attachLog = value;

                OnPropertyChanged("AttachLog");
            }
        }


        public bool ReportSubmitOngoing
        {
            get { return reportSubmitOngoing; }
            set
            {
                reportSubmitOngoing = value;
                OnPropertyChanged("ReportSubmitOngoing");
            }
        }



        public string AttachedImage
        {
            // Path.GetFileName drops the folder part, so a full path ending in a.png is shown as
            // just a.png; the default empty string stays empty.
            get { return Path.GetFileName(attachedImage); }
            set
            {
                // The whole path is kept, so code reading the attachedImage field still gets the
                // full location.
                attachedImage = value;
                OnPropertyChanged("AttachedImage");
            }
        }

        public String Body
        {
            get { return body; }
            set
            {
                body = value;
                OnPropertyChanged("Body");
            }
        }

        public String Subject
        {
            get { return subject; }
            set
            {
                subject = value;
                OnPropertyChanged("Subject");
            }
        }



    }
}
