/*
 * Dials IKEv2, L2TP or PPTP through Windows. Connect raises Connecting, then on a pool thread
 * recreates the phone-book entry with PowerShell and dials it with rasdial, whose exit code
 * decides between Connected and Error. Disconnect hangs the entry up and settles the state at
 * Disconnected, which also keeps a dial still under way from reporting Connected.
 */
using System;
using System.Threading.Tasks;
using Calrivel.Models;
using Calrivel.VPN;

namespace Calrivel.Networking.VPN
{
    /// <summary>
    /// Connects IKEv2, L2TP and PPTP through Windows' own VPN client: a phone-book entry for the
    /// server with the protocol's tunnel type, dialled with rasdial.
    /// </summary>
    class WindowsVPNManager : ConnectionManagerBase
    {
        /// <summary>
        /// Create, dial and hang-up all use this one entry name, so each Connect replaces the entry
        /// that the one before made.
        /// </summary>
        private const string EntryName = "Calrivel";

        public override event Action<ConnectionStates> StateChanged;
        public override event Action<string> SendMessage;

        public WindowsVPNManager(Protocols protocol)
        {
            this.protocol = protocol;
            // Keeps ConnectionState in step with every raised state, and means StateChanged always
            // has a handler when it is raised.
            this.StateChanged += (state) => this.ConnectionState = state;
        }

        /// <summary>
        /// Takes effect on the next Connect.
        /// </summary>
        public void SetProtocol(Protocols protocol)
        {
            this.protocol = protocol;
        }

        public override void Dispose()
        {
        }

        public override void Connect(Server server, string username, string password)
        {
            StateChanged(ConnectionStates.Connecting);
            // Connect returns as soon as Connecting is raised, and the dial blocks a pool thread
            // instead.
            Task.Run(() =>
            {
                try
                {
                    // IKEv2 signs in with EAP and L2TP with MS-CHAPv2; any other protocol falls to
                    // PPTP with MS-CHAPv2.
                    string tunnel = protocol == Protocols.IKEv2 ? "Ikev2 -AuthenticationMethod Eap" : protocol == Protocols.L2TP ? "L2tp -AuthenticationMethod MSChapv2" : "Pptp -AuthenticationMethod MSChapv2";
                    // Removing first, with errors silenced, lets the first run pass when no entry
                    // exists, and makes later runs take the current server and tunnel type.
                    RunProcess("powershell.exe", "-NoProfile -Command \"Remove-VpnConnection -Name " + EntryName + " -Force -ErrorAction SilentlyContinue; Add-VpnConnection -Name " + EntryName + " -ServerAddress " + server.Address + " -TunnelType " + tunnel + " -EncryptionLevel Required -Force\"");
                    // Only rasdial's exit code decides the outcome: 0 means connected, and any
                    // other code is sent as a message and becomes Error.
                    int result = RunProcess("rasdial.exe", EntryName + " \"" + username + "\" \"" + password + "\"");
                    // A Disconnect that came in while dialling has already settled the state.
                    if (ConnectionState == ConnectionStates.Connecting)
                    {
                        if (result != 0)
                            SendMessage("rasdial error " + result);
                        StateChanged(result == 0 ? ConnectionStates.Connected : ConnectionStates.Error);
                    }
                }
                catch (Exception e)
                {
                    SendMessage("Windows VPN error: " + e.Message);
                    StateChanged(ConnectionStates.Error);
                }
            });
        }

        public override void Disconnect()
        {
            try
            {
                RunProcess("rasdial.exe", EntryName + " /disconnect");
            }
            catch (Exception e)
            {
                AppCoordinator.DebugOutput("Windows VPN Disconnect: " + e.Message);
            }
            // Skips a repeat Disconnected event, and moves the state off Connecting so a dial
            // still under way in Connect does not report its result.
            if (ConnectionState != ConnectionStates.Disconnected)
                StateChanged(ConnectionStates.Disconnected);
        }
    }
}
