/*
 * Brings up a WireGuard tunnel. Connect raises Connecting, then on a pool thread fetches the
 * server's config from the API, writes it as a .conf file, installs it as a tunnel service with
 * wireguard.exe and polls the adapters until one named after the tunnel is up. Any failure on the
 * way is sent as a message and ends in Error. Disconnect uninstalls the service by the same name
 * and settles at Disconnected, which also ends the polling.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Calrivel.Models;
using Calrivel.VPN;

namespace Calrivel.Networking.VPN
{
    /// <summary>
    /// Connects with WireGuard: writes the account's config for the server as a .conf file and
    /// installs it as a tunnel service with wireguard.exe, which brings up an adapter of the
    /// tunnel's name.
    /// </summary>
    class WireguardVPNManager : ConnectionManagerBase
    {
        /// <summary>
        /// The config file's name, the service that Disconnect removes and the adapter that
        /// TunnelUp looks for all use this one name, so they must stay equal.
        /// </summary>
        public const string TunnelName = "Calrivel";

        public override event Action<ConnectionStates> StateChanged;
        public override event Action<string> SendMessage;

        /// <summary>
        /// Both paths sit under the program folder, and the config file is overwritten on every
        /// Connect.
        /// </summary>
        private string configPath = AppDomain.CurrentDomain.BaseDirectory + "Resources/wireguard/" + TunnelName + ".conf";
        private string wireguardPath = AppDomain.CurrentDomain.BaseDirectory + "Resources/wireguard/wireguard.exe";

        public WireguardVPNManager()
        {
            this.protocol = Protocols.WireGuard;
            this.StateChanged += (state) => this.ConnectionState = state;
        }

        public override void Dispose()
        {
        }

        /// <summary>
        /// Raises Connecting at once, then Connected when the tunnel's adapter is up, or Error.
        /// </summary>
        public override void Connect(Server server, string username, string password)
        {
            StateChanged(ConnectionStates.Connecting);
            Task.Run(() =>
            {
                try
                {
                    Wireguard config = ApiManager.GetWireguardConfig(server.ID);
                    // A null response, or one without success, throws with the API's message when
                    // there is one, so the catch turns it into Error.
                    if (config?.success == null)
                        throw new Exception(config?.message ?? "no config");
                    WriteConfig(config.success.config);
                    int result = RunProcess(wireguardPath, "/installtunnelservice \"" + configPath + "\"");
                    if (result != 0)
                        throw new Exception("wireguard.exe exited with " + result);
                    // Checks every 250 ms. Raising Connected sets ConnectionState through the
                    // constructor's handler and ends the loop; a Disconnect in the meantime sets
                    // Disconnected and ends it too.
                    while (ConnectionState == ConnectionStates.Connecting)
                    {
                        if (TunnelUp())
                            StateChanged(ConnectionStates.Connected);
                        else
                            Thread.Sleep(250);
                    }
                }
                catch (Exception e)
                {
                    SendMessage("Wireguard error: " + e.Message);
                    StateChanged(ConnectionStates.Error);
                }
            });
        }

        /// <summary>
        /// Whether the tunnel's adapter is up.
        /// </summary>
        public static bool TunnelUp()
        {
            // Names are compared exactly, so the tunnel counts as up only while an adapter named
            // exactly TunnelName reports Up.
            return NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Name == TunnelName && n.OperationalStatus == OperationalStatus.Up);
        }

        private void WriteConfig(wg_interfaces config)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            // Writes the INI-style Interface and Peer sections from the fields the API returned,
            // one key per line with CRLF endings.
            File.WriteAllText(configPath, "[Interface]\r\n"
                + "PrivateKey = " + config.@interface.private_key + "\r\n"
                + "Address = " + config.@interface.address + "\r\n"
                + "DNS = " + config.@interface.dns + "\r\n\r\n"
                + "[Peer]\r\n"
                + "PublicKey = " + config.peer.public_key + "\r\n"
                + "AllowedIPs = " + config.peer.allowed_ips + "\r\n"
                + "Endpoint = " + config.peer.endpoint + "\r\n"
                + "PersistentKeepalive = " + config.peer.persistent_keepalive + "\r\n");
        }

        /// <summary>
        /// Removes the tunnel service, which takes the tunnel down.
        /// </summary>
        public override void Disconnect()
        {
            try
            {
                RunProcess(wireguardPath, "/uninstalltunnelservice " + TunnelName);
            }
            catch (Exception e)
            {
                AppCoordinator.DebugOutput("Wireguard Disconnect: " + e.Message);
            }
            // Raised even when uninstalling failed, which moves the state off Connecting and so
            // ends the polling loop in Connect.
            if (ConnectionState != ConnectionStates.Disconnected)
                StateChanged(ConnectionStates.Disconnected);
        }
    }
}
