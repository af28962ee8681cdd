/*
 * Drives the connect page from a VPNConnectionWrapper. Each SendMessage text is appended to
 * DebugMessage, and each StateChanged raises ConnectionState and replaces the session timer. While
 * the state is Connected, a one-second System.Timers.Timer keeps raising ConnectedTime so the
 * elapsed-time display refreshes. ConnectPressed copies the credentials and the selected server
 * from SettingsHelper into the wrapper and starts Connect on a thread-pool task. OnPropertyChanged
 * fans one change out to the properties that depend on it, and most other properties read or write
 * SettingsHelper directly.
 */
using Calrivel.Extensions;
using Calrivel.Models;
using Calrivel.Resources;
using Calrivel.VPN;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;

namespace Calrivel.ViewModels
{
    class ConnectPageViewModel : INotify, INotifyPropertyChanged
    {
        VPNConnectionWrapper connection;
        Timer aTimer;
        public string ArrowSource => (SettingsHelper.Pagedirection == FlowDirection.LeftToRight) ? "../Images/Application/RightArrow2.png" : "../Images/Application/LeftArrow2.png";
        public StaticStrings AppStrings => StaticStrings.GetInstance(this);


        /// <summary>
        /// This follows the wrapper's own state. DebugMessage's setter also raises it, so each new
        /// log line re-checks it.
        /// </summary>
        public Visibility ShowRetryMessages => (connection.ConnectionState == ConnectionStates.Connecting) ? Visibility.Visible : Visibility.Hidden;

        string debugMessage;
        public string DebugMessage { 
            get => debugMessage; 
            set { 
                debugMessage = value; 
                OnPropertyChanged(); 
                OnPropertyChanged("ShowRetryMessages"); 
            } 
        }

        public string AnimationFile => AppDomain.CurrentDomain.BaseDirectory + "Resources\\animations\\connected.json";

        string tryMessage;
        public string TryMessage
        {
            get => tryMessage;
            set { tryMessage = value; OnPropertyChanged(); }
        }

        string waitMessage;
        public string WaitMessage
        {
            get => waitMessage;
            set { waitMessage = value; OnPropertyChanged(); }
        }
        public Visibility QuickLaunchEnabled => SettingsHelper.QuickLaunchEnabled ? Visibility.Visible : Visibility.Collapsed;

        string pingTime;
        public string PingTime
        {
            get => pingTime;
            set { pingTime = value; OnPropertyChanged(); }
        }

        public Server SelectedServer {
            get => SettingsHelper.CurrentServer;
            set { SettingsHelper.CurrentServer = value; OnPropertyChanged(); }
        }

        public string App1 {
            get => SettingsHelper.App1;
            set { SettingsHelper.App1 = value; OnPropertyChanged(); }
        }

        public string App2
        {
            get => SettingsHelper.App2;
            set { SettingsHelper.App2 = value; OnPropertyChanged(); }
        }

        public string App3
        {
            get => SettingsHelper.App3;
            set { SettingsHelper.App3 = value; OnPropertyChanged(); }
        }

        public string App4
        {
            get => SettingsHelper.App4;
            set { SettingsHelper.App4 = value; OnPropertyChanged(); }
        }

        public string App5
        {
            get => SettingsHelper.App5;
            set { SettingsHelper.App5 = value; OnPropertyChanged(); }
        }

        public Thickness ButtonPosition => SettingsHelper.QuickLaunchEnabled ? new Thickness(0, -30, 0, 0) : new Thickness(0,30,0,0);

        public ConnectPageViewModel(VPNConnectionWrapper connection)
        {
            this.connection = connection;
            // Each wrapper message becomes one line of DebugMessage and is also passed to
            // AppCoordinator.DebugOutput.
            this.connection.SendMessage += (message) =>
            {
                DebugMessage += message + "\n";
                AppCoordinator.DebugOutput(message);
            };
            this.connection.StateChanged += (state) =>
            {
                // The assignment stores nothing. The setter logs the transition and raises change
                // notifications, and the getter reads the wrapper.
                ConnectionState = state;

                // Any earlier timer is stopped and disposed on every state change, so the clock
                // only keeps ticking through an unbroken Connected state.
                if(aTimer != null)
                {
                    aTimer.Stop();
                    aTimer.Dispose();
                }

                if (ConnectionState == ConnectionStates.Connected)
                {
                    // With a 1000 ms interval and AutoReset set, TimerTick fires every second on a
                    // thread-pool thread until the next state change disposes the timer.
                    aTimer = new System.Timers.Timer(1000);
                    aTimer.Elapsed += TimerTick;
                    aTimer.AutoReset = true;
                    aTimer.Enabled = true;
                }
            };
        }

        private void TimerTick(object source, ElapsedEventArgs e)
        {
            // The value passed is ignored. The assignment only raises ConnectedTime so bindings
            // read the freshly computed text.
            ConnectedTime = DateTime.Now.ToString();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged([CallerMemberName]string property = "")
        {
            if (PropertyChanged != null)
            {
                // A change of AppStrings also refreshes ArrowSource, which picks its image from
                // SettingsHelper.Pagedirection.
                if (property == nameof(AppStrings))
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(ArrowSource)));
                if (property == nameof(ConnectionState))
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(ConnectedTime)));
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(DebugMessage)));
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(ShowRetryMessages)));
                    // Each App slot is set to an empty string and then back to its saved value
                    // through SettingsHelper. That raises two notifications per slot, so bindings
                    // to App1 to App5 re-read them after every connection state change. Nothing
                    // here runs when PropertyChanged has no subscribers.
                    var temp = App1;
                    App1 = "";
                    App1 = temp;
                    temp = App2;
                    App2 = "";
                    App2 = temp;
                    temp = App3;
                    App3 = "";
                    App3 = temp;
                    temp = App4;
                    App4 = "";
                    App4 = temp;
                    temp = App5;
                    App5 = "";
                    App5 = temp;
                }
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        public ConnectionStates ConnectionState
        {
            get => connection.ConnectionState;
            set
            {
                DebugMessage += "State Changed: " + value.ToString() + "\n";
                OnPropertyChanged();

            }
        }

        private void LogPublicIP(object source, ElapsedEventArgs e)
        {
            DebugMessage += "Public IP " + connection.GetPublicIp() + "\n";
        }

        public string ConnectedTime
        {
            get
            {
                if (connection.ConnectionState == ConnectionStates.Connected)
                {
                    // Under 500 ms of connection, or in any state other than Connected, the
                    // display falls back to "--:--".
                    if ((DateTime.Now - connection.ConnectionStart).TotalMilliseconds > 500)
                    {
                        // From one hour on it shows hours and minutes, and below that minutes and
                        // seconds. For example, 75 s gives "01:15" and 2 h 5 min 30 s gives
                        // "02:05".
                        if((DateTime.Now - connection.ConnectionStart).TotalMinutes >= 60)
                            return (DateTime.Now - connection.ConnectionStart).Hours.ToString("D2") + ":" + (DateTime.Now - connection.ConnectionStart).Minutes.ToString("D2");
                        else
                            return (DateTime.Now - connection.ConnectionStart).Minutes.ToString("D2") + ":" + (DateTime.Now - connection.ConnectionStart).Seconds.ToString("D2");
                    }
                }
                return "--:--";
            }
            set
            {
                // The value is never stored. Setting this only raises the change so the getter is
                // run again.
                OnPropertyChanged();
            }
        }

        public void ConnectPressed(bool isuserinitiated = true)
        {
            PingTime = null;
            if (SelectedServer != null)
            {
                // This replaces the log rather than appending to it, so each attempt starts the
                // debug log over with a header naming the protocol in use.
                DebugMessage = "[Debug " + connection.ProtocolInUse.ToString() + "]\n";
                connection.Credentials = new ConnectionSettings(SettingsHelper.authUsername, SettingsHelper.authPassword);
                connection.CurrentServer = SelectedServer;
                AppCoordinator.DebugOutput("CONNECT BUTTON PRESSED");
                // The start of the attempt is recorded in DateTime ticks.
                SettingsHelper.timetoconnect = DateTime.Now.Ticks;
                // Connect runs on a thread-pool task that is not awaited, so this method returns
                // before the attempt finishes, and the outcome arrives through the wrapper's
                // events.
                Task.Run(()=> { connection.Connect(isuserinitiated); });
            }
            else
            {
                // With no selected server the connect is refused, and the message goes both to a
                // popup and to the log.
                AppCoordinator.AlertPopup("Please wait for server list");
                DebugMessage = "Please wait for server list\n";
            }
        }
    }
}
