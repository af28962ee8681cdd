/*
 * Owns one VPN connection manager, built for the protocol in SettingsHelper.Protocol, and drives
 * it. Connect works as a toggle: it builds a manager when none exists or a protocol switch was
 * flagged, disconnects a live one, and otherwise starts a connection, counting automatic retries.
 * Managers report through this class's StateChanged event. Its own handler runs a one-second timer
 * during Connecting that aborts after ConnectionTimeout, resets the retry count on Connected, and
 * keeps WireGuard monitoring on only while connected over WireGuard. The CurrentProtocol setter
 * applies switches among IKEv2, L2TP and PPTP to the live manager and flags all other switches for
 * the next Connect.
 */
using System;
using Timer = System.Timers.Timer;
using Calrivel.Networking.VPN;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using Calrivel.VPN;
using Calrivel.Models;
using Calrivel.Networking;

namespace Calrivel
{
    class VPNConnectionWrapper
    {
        /// <summary>
        /// Passed to every manager Connect call, and set only through CurrentServer.
        /// </summary>
        private Server serverInUse;
        /// <summary>
        /// Protocol of the current or last connection. Connect refreshes it from
        /// SettingsHelper.Protocol, and so does the CurrentProtocol setter, but only when idle.
        /// While connected it can therefore differ from the setting.
        /// </summary>
        private Protocols protocolInUse;
        /// <summary>
        /// Null until the first Connect, NewConnection or GetPublicIp, and Dispose returns it to
        /// null.
        /// </summary>
        private ConnectionManager connection = null;

        /// <summary>
        /// Written only by Connect: Connected when it starts a connection, Disconnected when it
        /// tears one down. Disconnect() leaves it unchanged.
        /// </summary>
        public ConnectionStates userObjective;

        private ConnectionSettings credentials;
        /// <summary>
        /// Set by the CurrentProtocol setter when a switch can't be applied to the live manager.
        /// The next Connect clears it and rebuilds the manager.
        /// </summary>
        private bool protocolchanged = false;
        public bool isUserInitiated = false;

        /// <summary>
        /// Exists only while the last reported state is Connecting, because the StateChanged
        /// handler creates and disposes it.
        /// </summary>
        private Timer cTimer;
        private DateTime timerStartTime;

        /// <summary>
        /// True for the length of a Connect call. It is not set when Connect returns early because
        /// the manager is disconnecting.
        /// </summary>
        public bool inConnect = false;

        /// <summary>
        /// Counts automatic attempts since the last user-initiated Connect or Connected state. Each
        /// automatic Connect raises ConnectionRetry with the incremented value.
        /// </summary>
        public int connectionattempt = 0;

        public event Action<ConnectionStates> StateChanged;
        public event Action<string> SendMessage;
        public event Action<int> ConnectionRetry;

        public Protocols ProtocolInUse { get { return protocolInUse; } }

        /// <summary>
        /// Requires a manager: when connection is null, this dereference throws
        /// NullReferenceException.
        /// </summary>
        public bool GetRetryDisabled()
        {
            return connection.DisableRetry;
        }

        public VPNConnectionWrapper()
        {
            this.protocolInUse = SettingsHelper.Protocol;

            // Static event raised by NetworkAdaptersHandler. Only a live WireGuard tunnel is
            // turned to Error, so the notice is ignored for other protocols or states.
            NetworkAdaptersHandler.OnWireguardGone += () =>
            {
                AppCoordinator.DebugOutput("Wireguard gone triggered");
                if (protocolInUse == Protocols.WireGuard && this.ConnectionState == ConnectionStates.Connected)
                {
                    this.StateChanged(ConnectionStates.Error);
                }
            };

            // This handler is attached in the constructor, so StateChanged is non-null for every
            // direct invocation in the class. It runs before any subscriber added later, and
            // managers forward their state changes into it through NewConnection.
            this.StateChanged += (state) =>
            {
                // Monitoring runs only while connected over WireGuard. Any other state stops it,
                // including the Error raised by the adapter check.
                if (state == ConnectionStates.Connected)
                {
                    this.connectionattempt = 0;
                    if (protocolInUse == Protocols.WireGuard)
                    {
                        NetworkAdaptersHandler.StartMonitoringWireguard();
                    }
                }
                else 
                {
                    NetworkAdaptersHandler.StopMonitoringWireguard();
                }
                

                // A Connecting report restarts the timeout clock. Any previous timer is discarded,
                // so a retry gets the full ConnectionTimeout from now.
                if (state == ConnectionStates.Connecting)
                {
                    if (cTimer != null)
                    {
                        try
                        {
                            cTimer.Stop();
                            cTimer.Dispose();
                            cTimer = null;
                        }
                        catch { }
                    }
                    timerStartTime = DateTime.Now;
                    // Checks once per second, so the abort lands up to a second after the timeout,
                    // on the first tick past ConnectionTimeout.
                    cTimer = new Timer(1000);
                    cTimer.Elapsed += this.TimerTick;
                    cTimer.AutoReset = true;
                    cTimer.Enabled = true;
                }
                else
                {
                    // Any state other than Connecting ends the timeout watch for this attempt.
                    if (cTimer != null)
                    {
                        try
                        {
                            cTimer.Stop();
                            cTimer.Dispose();
                            cTimer = null;
                        }
                        catch { }
                    }
                }
            };
        }

        /// <summary>
        /// Runs on a thread-pool thread, as System.Timers.Timer does, and does nothing until
        /// ConnectionTimeout milliseconds have passed since the Connecting report.
        /// </summary>
        private void TimerTick(object source, System.Timers.ElapsedEventArgs e)
        {
            // The time must be strictly later than the start plus ConnectionTimeout. With the
            // default 25000 and a start at t = 0 ms, a tick at t = 25010 aborts and a tick at t =
            // 24990 waits.
            if (DateTime.Now.CompareTo(timerStartTime.AddMilliseconds(ConnectionTimeout)) > 0)
            {
                this.SendMessage("Connection attempt aborted because it timed out");
                // Only an attempt still Connecting is torn down. Raising Disconnecting first makes
                // the handler dispose cTimer before the manager is told to disconnect.
                if (connection != null && connection.ConnectionState == ConnectionStates.Connecting)
                {
                    this.StateChanged(ConnectionStates.Disconnecting);
                    connection.Disconnect();
                }
                // Stops the timer that ticked, not whatever cTimer holds now: a state change on
                // another thread may have disposed it already or made one for the next attempt.
                ((Timer)source).Stop();
                ((Timer)source).Dispose();
                System.Threading.Interlocked.CompareExchange(ref cTimer, null, (Timer)source);
            }
        }

        /// <summary>
        /// With no manager it returns the current time, so an elapsed time computed from it is
        /// about zero.
        /// </summary>
        public DateTime ConnectionStart
        {
            get
            {
                if (this.connection != null)
                {
                    return this.connection.ConnectionStart;
                }
                return DateTime.Now;
            }
        }

        public ConnectionSettings Credentials
        {
            get { return this.credentials; }
            set { this.credentials = value; }
        }

        public Protocols CurrentProtocol
        {
            // Reads the setting, not protocolInUse, so it reports the chosen protocol even while a
            // different one is connected.
            get
            {
                return SettingsHelper.Protocol;
            }
            // The assigned value is never stored. It is only compared with protocolInUse to decide
            // how a switch is applied, and later code reads SettingsHelper.Protocol.
            set
            {
                if (protocolInUse != value)
                {
                    // Both protocols are in the IKEv2/L2TP/PPTP group. For example, IKEv2 to L2TP
                    // is applied to the existing WindowsVPNManager with no rebuild. OpenVPN to
                    // IKEv2, or any switch involving WireGuard, falls to the else and flags a
                    // rebuild.
                    if ((value == Protocols.IKEv2 || value == Protocols.L2TP || value == Protocols.PPTP)
                        && (protocolInUse == Protocols.IKEv2 || protocolInUse == Protocols.L2TP || protocolInUse == Protocols.PPTP))
                    {
                        // Matched by exact type name. With no manager nothing is switched here,
                        // and the next Connect builds one from the setting anyway.
                        if (this.connection != null
                            && this.connection.GetType().Name == "WindowsVPNManager")
                        {
                            ((WindowsVPNManager)this.connection).SetProtocol(value);
                        }
                    }
                    else
                    {
                        this.protocolchanged = true;
                    }

                    if (this.protocolchanged)
                    {
                        AppCoordinator.DebugOutput("New protocol " + value.ToString());
                    }
                }
                // Only when idle does protocolInUse follow the setting. While connected it keeps
                // naming the live tunnel's protocol, which the WireGuard checks read.
                if (this.ConnectionState == ConnectionStates.Disconnected || this.ConnectionState == ConnectionStates.Disconnecting)
                {
                    protocolInUse = SettingsHelper.Protocol;
                }
            }
        }

        public Server CurrentServer
        {
            get { return serverInUse; }
            set
            {
                serverInUse = value;
            }
        }

        public ConnectionStates ConnectionState
        {
            get
            {
                // With no manager it reports Disconnected, which Connect and the CurrentProtocol
                // setter treat as idle.
                if (this.connection != null)
                {
                    return this.connection.ConnectionState;
                }
                return ConnectionStates.Disconnected;
            }
        }

        public void Dispose()
        {
            // Drops the manager, so the next Connect or GetPublicIp builds a fresh one.
            if (connection != null)
            {
                this.connection.Dispose();
                this.connection = null;
            }
        }

        /// <summary>
        /// Replaces any existing manager with a new one for the protocol in SettingsHelper.Protocol
        /// and routes the new manager's events into this wrapper's events.
        /// </summary>
        private void NewConnection()
        {
            AppCoordinator.DebugOutput("New VPN connection class instantiated for " + this.CurrentProtocol.ToString());
            if (connection != null)
            {
                connection.Dispose();
                connection = null;
            }
            // OpenVPN and WireGuard have their own managers. Every other protocol, such as IKEv2,
            // L2TP or PPTP, goes to WindowsVPNManager.
            if (this.CurrentProtocol == Protocols.OpenVPN)
                {
                    this.connection = new OpenVPNManager();
                }
                else if (this.CurrentProtocol == Protocols.WireGuard)
                {
                    this.connection = new WireguardVPNManager();
                }
                else
                {
                    this.connection = new WindowsVPNManager(this.CurrentProtocol);
                }
            // += copies the wrapper's current invocation lists into the manager's events. Handlers
            // subscribed to the wrapper later are not reached by this manager until the next
            // NewConnection, and a null list adds nothing.
            this.connection.SendMessage += this.SendMessage;
            this.connection.StateChanged += this.StateChanged;
        }

        /// <summary>
        /// Milliseconds, shared by all instances. It is read on every tick, so a change also
        /// affects an attempt already running.
        /// </summary>
        public static int ConnectionTimeout = 25000;

        /// <summary>
        /// Has no await, so it runs synchronously on the caller's thread, and any exception is
        /// logged and swallowed. Repeated calls toggle: a live manager is disconnected and an idle
        /// one is connected.
        /// </summary>
        public async void Connect(bool useraction = false)
        {
            try
            {
                // A teardown in progress blocks both connecting and toggling, and the call returns
                // without touching inConnect.
                if (this.connection != null && this.connection.ConnectionState == ConnectionStates.Disconnecting)
                {
                    return;
                }

                // Takes the setting on every call, whichever branch follows, including the
                // disconnect branches.
                protocolInUse = SettingsHelper.Protocol;
                this.inConnect = true;
                this.isUserInitiated = useraction;
                if (this.connection == null)
                {
                    this.userObjective = ConnectionStates.Connected;

                    this.NewConnection();
                    AppCoordinator.DebugOutput("connection.Connect");
                    // A user action restarts the count at 0 without raising ConnectionRetry. An
                    // automatic call raises it with the new count, for example 1 and then 2 for
                    // two retries, until a Connected state resets it.
                    if (this.isUserInitiated)
                    {
                        this.connectionattempt = 0;
                    }
                    else
                    {
                        this.ConnectionRetry(++this.connectionattempt);
                    }
                    // If Credentials is unset, this dereference throws after the manager has been
                    // built and the attempt counted, and the catch only logs it.
                    this.connection.Connect(this.CurrentServer, Credentials.username, Credentials.password);
                }
                else if (this.protocolchanged)
                {
                    // Cleared here whichever branch runs, so one protocol change causes one
                    // rebuild.
                    this.protocolchanged = false;
                    if (this.connection == null)
                    {
                        this.userObjective = ConnectionStates.Connected;
                        this.NewConnection();
                        AppCoordinator.DebugOutput("connection.Connect");
                        if (this.isUserInitiated)
                        {
                            this.connectionattempt = 0;
                        }
                        else
                        {
                            this.ConnectionRetry(++this.connectionattempt);
                        }
                        this.connection.Connect(this.CurrentServer, Credentials.username, Credentials.password);
                    }
                    //Disconnect the current connection if it is connected
                    else if (
                            (this.connection.ConnectionState == ConnectionStates.Connected
                            || this.connection.ConnectionState == ConnectionStates.Connecting)
                           )
                    {
                        this.userObjective = ConnectionStates.Disconnected;
                        AppCoordinator.DebugOutput("connection.Disconnect");
                        // Marked before StateChanged so that handlers, and any re-entrant Connect,
                        // already see Disconnecting; a re-entrant Connect then returns early.
                        this.connection.ConnectionState = ConnectionStates.Disconnecting;
                        this.StateChanged(ConnectionStates.Disconnecting);
                        this.connection.Disconnect();
                        // The manager being torn down is disposed and replaced right after
                        // Disconnect, and the new one is not started. A further Connect call
                        // connects with the new protocol.
                        this.NewConnection();
                    }
                    else
                    {
                        this.userObjective = ConnectionStates.Connected;
                        // The idle manager still uses the old protocol, so it is rebuilt and then
                        // connected with the new one.
                        this.NewConnection();
                        AppCoordinator.DebugOutput("connection.Connect");
                        if (this.isUserInitiated)
                        {
                            this.connectionattempt = 0;
                        }
                        else
                        {
                            this.ConnectionRetry(++this.connectionattempt);
                        }
                        this.connection.Connect(this.CurrentServer, Credentials.username, Credentials.password);
                    }
                }
                //Disconnect the current connection if it is connected
                else if (
                        (this.connection.ConnectionState == ConnectionStates.Connected
                        || this.connection.ConnectionState == ConnectionStates.Connecting)
                       )
                {
                    // No protocol change and a live manager: this call disconnects, which makes
                    // Connect a toggle.
                    this.userObjective = ConnectionStates.Disconnected;
                    AppCoordinator.DebugOutput("connection.Disconnect");
                    this.connection.ConnectionState = ConnectionStates.Disconnecting;
                    this.StateChanged(ConnectionStates.Disconnecting);
                    this.connection.Disconnect();
                }
                else
                {
                    // An idle manager with an unchanged protocol is reused rather than rebuilt,
                    // for example after a disconnect or after GetPublicIp created it.
                    this.userObjective = ConnectionStates.Connected;
                    AppCoordinator.DebugOutput("connection.Connect");
                    if (this.isUserInitiated)
                    {
                        this.connectionattempt = 0;
                    }
                    else
                    {
                        this.ConnectionRetry(++this.connectionattempt);
                    }
                    this.connection.Connect(this.CurrentServer, Credentials.username, Credentials.password);
                }
            }
            catch (Exception e)
            {
                AppCoordinator.DebugOutput("Exception in Connect " + e.Message);
            }

            // Reached both after success and after a caught exception.
            this.inConnect = false;
        }

        /// <summary>
        /// Unlike Connect, it leaves userObjective and connectionattempt unchanged and calls the
        /// manager's Disconnect even when that manager is already idle. Without a manager it does
        /// nothing.
        /// </summary>
        public void Disconnect()
        {
            if (connection != null)
            {
                if (connection.ConnectionState == ConnectionStates.Connected
                    || connection.ConnectionState == ConnectionStates.Connecting)
                {
                    connection.ConnectionState = ConnectionStates.Disconnecting;
                    this.StateChanged(ConnectionStates.Disconnecting);
                }
                AppCoordinator.DebugOutput("connection.Disconnect");
                connection.Disconnect();
            }
        }
        
        /// <summary>
        /// Without a manager, it builds one for the current setting just to ask. That manager stays
        /// in place, so the next Connect reuses it instead of creating another.
        /// </summary>
        public string GetPublicIp()
        {
            if (this.connection != null)
            {
                return this.connection.GetPublicIp();
            }
            else
            {
                this.NewConnection();
                return this.connection.GetPublicIp();
            }
        }
    }
}
