/*
 * Drives an OpenVPN client process for one server. Connect waits until the fetched config matches
 * the server, stops any running OpenVPN, writes the username and password to a credentials file,
 * fills the base64 config template for the chosen transport and port, and starts the process on a
 * background task. RunOpenVPN reads the process output line by line, turns known messages into
 * StateChanged raises, and deletes the credentials file once the output ends. The constructor's
 * handler copies every raised state into ConnectionState, which the later checks read. Disconnect
 * only kills the processes; the resulting end of output lets RunOpenVPN and its continuation
 * settle the state.
 */
using Calrivel.Models;
using Calrivel.Networking.VPN;
using Calrivel.VPN;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Calrivel;

namespace Calrivel.Networking.VPN
{
    /// <summary>
    /// Manages connections to the OpenVPN protocol
    /// </summary>
    class OpenVPNManager : ConnectionManagerBase
    {
        public override event Action<Calrivel.VPN.ConnectionStates> StateChanged;

        /// <summary>
        /// Both paths are shared: MakeOpenVPNConfig writes the config and names the credentials
        /// file inside it, and RunOpenVPN passes both paths on the command line.
        /// </summary>
        private string configPath = AppDomain.CurrentDomain.BaseDirectory + "Resources/openvpn/config.ovpn";
        private string credentialsPath = AppDomain.CurrentDomain.BaseDirectory + "Resources/openvpn/credentials";
        public OpenVPNManager()
        {
            this.protocol = Calrivel.VPN.Protocols.OpenVPN;
            // This handler is subscribed in the constructor, so it runs before handlers added
            // later and they already see the new ConnectionState. It also keeps StateChanged
            // non-null for the direct Invoke calls below.
            this.StateChanged += new Action<Calrivel.VPN.ConnectionStates>((state) => this.ConnectionState = state);
        }

        public override event Action<string> SendMessage;

        private string username { get; set; }
        private string password { get; set; }
        
            

        public bool TapAdapterExists()
        {
            foreach (NetworkInterface N in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only an adapter whose description equals this exact text counts, and the first
                // match returns true.
                if (N.Description == "TAP-Windows Adapter V9")
                {
                    return true;
                }
            }
            return false;
        }

        #region ConnectionManager Members
        public override void Dispose()
        {

        }

        public override void Connect(Server server, string _username, string _password)
        {
            // Loops until the stored config belongs to this server, no fetch is running, and the
            // last fetch did not fail.
            while (SettingsHelper.OpenVpnServerID != server.ID || SettingsHelper.FetchingConfig || SettingsHelper.ConfigFetchError)
            {
                AppCoordinator.DebugOutput("Waiting for openvpn config: " + SettingsHelper.OpenVpnServerID + "!=" + server.ID + (SettingsHelper.FetchingConfig ? " fecthing config" : "") + (SettingsHelper.ConfigFetchError ? " fetch error" : ""));
                // Polls every 10 ms while a fetch is under way.
                while (SettingsHelper.FetchingConfig)
                {
                    System.Threading.Thread.Sleep(10);
                }
                // A failed fetch, or no stored config (ID -1), starts a new fetch for this server;
                // the outer condition is then checked again.
                if (SettingsHelper.ConfigFetchError || SettingsHelper.OpenVpnServerID == -1)
                {
                    ApiManager.GetOpenVPNConfigs(server.ID);
                }
            }

            this.username = _username;
            this.password = _password;
            try
            {
                // Any OpenVPN still running is stopped before its credentials file is rewritten.
                KillAll();
                if (this.protocol == Calrivel.VPN.Protocols.OpenVPN)
                {
                    

                    try
                    {
                        using (var fs = File.Create(credentialsPath))
                        {
                            using (StreamWriter ConfigStreamWriter = new StreamWriter(fs))
                            {
                                // The username goes on the first line and the password on the
                                // second, the layout that OpenVPN's auth-user-pass file uses.
                                // File.Create truncates any existing file.
                                ConfigStreamWriter.WriteLine(username);
                                ConfigStreamWriter.WriteLine(password);
                                
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Without this account's credentials OpenVPN is not started.
                        AppCoordinator.DebugOutput("Saving OpenVPN credentials " + ex.Message);
                        return;
                    }

                    string proto = "";
                    string port = "";

                    // Any transport other than TCP is treated as UDP.
                    if (SettingsHelper.Transport == Transports.TCP)
                    {
                        proto = "tcp";
                    }
                    else
                    {
                        proto = "udp";
                    }
                    
                    foreach (Serverinfo s in SettingsHelper.ServersList)
                    {
                        // The port comes from the server list entry with this address. If several
                        // entries match, the last one wins; if none match, port stays empty and
                        // [port] is replaced with nothing.
                        if (s.ip_address == server.Address)
                        {
                            if (SettingsHelper.Transport == Transports.TCP)
                            {
                                port = s.openvpn_port_tcp + "" ?? "";
                            }
                            else
                            {
                                port = s.openvpn_port_udp + "" ?? "";
                            }
                        }
                    }
                        


                    AppCoordinator.DebugOutput($"Make openVPN config {proto}://{server}:{port}");
                    // OpenVPN is started only when the config file was written.
                    if (MakeOpenVPNConfig(proto, server.Address, port))
                    {
                        StartOpenVPNProcess();
                    }
                }
            }
            catch (Exception e)
            {
                AppCoordinator.DebugOutput("OpenVPN Connect: " + e.Message);
            }
        }

        /// <summary>
        /// The stored config is base64 UTF-8 text with [proto], [hostname] and [port] placeholders.
        /// Returns false on any failure, and then the caller doesn't start OpenVPN.
        /// </summary>
        public bool MakeOpenVPNConfig(string proto, string hostname, string port)
        {
            try
            {
                string encoded = "";
                // Only the exact string "tcp" selects the TCP template.
                if (proto == "tcp")
                {
                    encoded = SettingsHelper.OpenVpnConfigTCP;
                }
                else
                {
                    encoded = SettingsHelper.OpenVpnConfigUDP;
                }
                List<string> config = new List<string>();
                byte[] data = Convert.FromBase64String(encoded);
                string decodedString = System.Text.Encoding.UTF8.GetString(data);
                // E.g. a template line "remote [hostname] [port]" with hostname h and port 443
                // becomes "remote h 443". Carriage returns are removed and empty lines dropped, so
                // CRLF and LF templates give the same lines.
                config = new List<string>(decodedString.Replace("[proto]", proto).Replace("[hostname]", hostname).Replace("[port]", port).Replace("\r", "").Split(new string[] { "\n" },
                   StringSplitOptions.RemoveEmptyEntries));
                // Backslashes are doubled because OpenVPN reads a backslash inside a quoted config
                // argument as an escape.
                config.Add("auth-user-pass \"" + credentialsPath.Replace("\\", "\\\\") + "\"");


                using (var fs = new FileStream(configPath, FileMode.OpenOrCreate))
                {
                    // OpenOrCreate keeps the old content, so truncating stops a shorter new config
                    // from leaving the tail of the previous one.
                    fs.SetLength(0);
                    using (var ConfigStreamWriter = new StreamWriter(fs))
                    {
                        foreach (var line in config)
                        {
                            ConfigStreamWriter.WriteLine(line);
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                AppCoordinator.DebugOutput("Saving OpenVPN config error: " + e.ToString());
                return false;
            }
        }
        private void KillAll()
        {
            try
            {
                List<string> processNamesToKill = new List<string>() { "openvpn", "openvpn.exe", "OpenVPN", "OpenVPN Daemon (32 bit)" };
                // ProcessName has no .exe extension, so the names are listed in several forms. An
                // exception from one Kill, such as access denied, stops the remaining kills and is
                // logged below.
                Process.GetProcesses().Where(p => processNamesToKill.Contains(p.ProcessName)).ToList().ForEach(y => y.Kill());
            }
            catch (Exception e)
            {
                AppCoordinator.DebugOutput("KillAll: " + e.Message);
            }
        }

        public override void Disconnect()
        {
            // Killing the process closes its output, which ends the read loop in RunOpenVPN; that
            // path raises Disconnected, not this method.
            this.KillAll();
        }


        private void StartOpenVPNProcess()
        {
            // Connecting is raised on the caller's thread before the task starts, so the state is
            // set before any output is read.
            StateChanged(Calrivel.VPN.ConnectionStates.Connecting);

            // RunOpenVPN blocks until the process ends, so it runs on a pool task.
            Task.Factory.StartNew(() => {
                this.RunOpenVPN();
            }).ContinueWith((task) => {
                // RunOpenVPN has already settled Connecting and Disconnecting as Disconnected;
                // the Connected and Error that it leaves end as Disconnected here.
                if (ConnectionState == Calrivel.VPN.ConnectionStates.Connected || ConnectionState == Calrivel.VPN.ConnectionStates.Error)
                {
                    StateChanged.Invoke(Calrivel.VPN.ConnectionStates.Disconnected);
                }
                AppCoordinator.DebugOutput("ContinueWITH REACHED");
            });
        }
        #endregion

        public void RunOpenVPN()
        {
            string path = "";

            // Chooses the binary folder: arm64 first, otherwise x64 or x86 by the bitness of the
            // operating system.
            if (App.isARM64())
            {
                path = @"\arm64";
            }
            else
            {
                path = Environment.Is64BitOperatingSystem ? @"\x64" : @"\x86";
            }

            ProcessStartInfo starterInfo = new ProcessStartInfo()
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                FileName = AppDomain.CurrentDomain.BaseDirectory + "/Resources/openvpn" + path + @"\openvpn.exe",
                Verb = "runas",
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory + "/Resources/openvpn" + path,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            // The credentials path is also given here, besides the auth-user-pass line appended to
            // the config.
            starterInfo.Arguments = $"--config \"{configPath}\" --auth-user-pass \"{credentialsPath}\"";
            
            // Standard output must be redirected for the read loop below to see OpenVPN's log
            // lines.
            starterInfo.RedirectStandardOutput = true;
            starterInfo.RedirectStandardInput = true;

            try
            {
                using (Process MainProcess = new Process())
                {
                    MainProcess.StartInfo = starterInfo;
                    MainProcess.Start();
                    using (StreamReader reader = MainProcess.StandardOutput)
                    {
                        string result = "";
                        do
                        {
                            try
                            {
                                // ReadLine returns null once the process exits or is killed, and
                                // that ends the loop.
                                result = reader.ReadLine();

                                if (result != null)
                                {                                
                                    AppCoordinator.DebugOutput("FROM OVPN: " + result);
                                    if (result.Contains("Initialization Sequence Completed"))
                                    {
                                        // This line is what marks the tunnel Connected.
                                        StateChanged.Invoke(Calrivel.VPN.ConnectionStates.Connected);
                                    }
                                    // Any of these messages sets Error, and the loop keeps reading
                                    // after it.
                                    if (result.Contains("Exiting due to fatal error") || result.Contains("Connection reset") || result.Contains("Inactivity timeout") || result.Contains("read UDP: Unknown error") || result.Contains("All TAP-Windows adapters on this system are currently in use.") || result.Contains("There are no TAP-Windows adapters on this system.") || result.Contains("Restart pause,"))
                                    {
                                        // The first 24 characters of the line are dropped before
                                        // the text is forwarded.
                                        SendMessage.Invoke("Openvpn error: " + result.Substring(24));
                                        // Repeated error lines raise Error only once until the
                                        // state changes.
                                        if (ConnectionState != Calrivel.VPN.ConnectionStates.Error)
                                        {
                                            StateChanged.Invoke(Calrivel.VPN.ConnectionStates.Error);
                                        }
                                    }
                                }
                            }
                             catch (Exception e)
                            {
                                AppCoordinator.DebugOutput("RunOpenVPN in read loop: " + e.Message);
                                // A failed read ends the loop instead of retrying.
                                break;
                            }
                        } while (result != null);
                    }
                }
            }
            catch (Exception e)
            {
                AppCoordinator.DebugOutput("RunOpenVPN: " + e);
            }

            // OpenVPN has ended, so the password it read is not left on disk.
            try
            {
                // Runs however the process ended, including after a start failure caught above.
                File.Delete(credentialsPath);
            }
            catch (Exception e)
            {
                AppCoordinator.DebugOutput("Removing OpenVPN credentials " + e.Message);
            }

            // Connecting means OpenVPN ended before reaching Connected, and Disconnecting means a
            // requested stop finished; both settle as Disconnected.
            if (ConnectionState == Calrivel.VPN.ConnectionStates.Connecting || ConnectionState == Calrivel.VPN.ConnectionStates.Disconnecting)
            {
                StateChanged.Invoke(Calrivel.VPN.ConnectionStates.Disconnected);
            }
        }
    }
}
