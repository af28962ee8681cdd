using Calrivel.Models;
using Calrivel.VPN;
using System;
using System.Diagnostics;
using System.Management;
using System.Net;
using System.ServiceProcess;
namespace Calrivel.Networking.VPN
{
    abstract class ConnectionManagerBase : Calrivel.VPN.ConnectionManager, IDisposable
    {
        protected Calrivel.VPN.Protocols protocol;
        public abstract event Action<Calrivel.VPN.ConnectionStates> StateChanged;
        public abstract event Action<string> SendMessage;

        public abstract void Connect(Server server, string username, string password);
        public abstract void Dispose();
        public abstract void Disconnect();
        DateTime connectionStart;
        Calrivel.VPN.ConnectionStates connectionState;
        private bool disableRetry = false;

        public DateTime ConnectionStart { get => connectionStart; set => connectionStart = value; }
        /// <summary>
        /// Only a change from some other state into Connected records the current time as the
        /// start. Every other assignment sets the start one day ahead of now, including Connected
        /// to Connected. E.g. Connecting then Connected at 10:00 gives 10:00, and a later
        /// Disconnected moves the start to 10:00 the next day.
        /// </summary>
        public Calrivel.VPN.ConnectionStates ConnectionState { get => connectionState; set { if (connectionState != Calrivel.VPN.ConnectionStates.Connected && value == Calrivel.VPN.ConnectionStates.Connected) { ConnectionStart = DateTime.Now; } else { ConnectionStart = DateTime.Now.AddDays(1); } connectionState = value; } }
        public bool DisableRetry { get => disableRetry; set => disableRetry = value; }

        /// <summary>
        /// Sets a client DNS address for a network adapter
        /// </summary>
        /// <param name="NIC">Network Adapter in which to set the DNS address</param>
        /// <param name="DNS">DNS IP Address</param>
        protected void setDNS(string NIC, string DNS)
        {
            ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                // The match is a substring test on the WMI Caption, so every adapter whose caption
                // contains NIC is changed, not just the first one.
                if (((string)mo["Caption"]).Contains(NIC))
                {
                    // A null DNS passes null as the search order instead of a server list.
                    if (DNS is null)
                    {
                        var parameters = mo.GetMethodParameters("SetDNSServerSearchOrder");
                        parameters["DNSServerSearchOrder"] = null;
                        mo.InvokeMethod("SetDNSServerSearchOrder", parameters, null);
                    }
                    else
                    {
                        var parameters = mo.GetMethodParameters("SetDNSServerSearchOrder");
                        // DNS may hold several servers separated by commas; a value with one comma
                        // becomes two entries, kept in the given order.
                        parameters["DNSServerSearchOrder"] = DNS.Split(',');
                        mo.InvokeMethod("SetDNSServerSearchOrder", parameters, null);
                    }
                }
            }
        }

        /// <summary>
        /// Runs a program hidden and waits for it; returns its exit code.
        /// </summary>
        protected int RunProcess(string fileName, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden }))
            {
                // Blocks the caller until the program exits, because the exit code can only be
                // read after that.
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public string GetPublicIp()
        {
            // The service answers with the caller's public address as plain text.
            string url = "https://api.ipify.org";
            try
            {
                
                HttpWebRequest request = (HttpWebRequest)
                    WebRequest.Create(url);
                request.Timeout = 4000;
                // The named connection group lets the pooled connection be closed after the read,
                // so the next lookup opens a new connection instead of reusing one made over an
                // earlier route.
                request.ConnectionGroupName = "Calrivel";
                using (var response = request.GetResponse().GetResponseStream())
                using (var reader = new System.IO.StreamReader(response))
                {
                    var address = reader.ReadToEnd();
                    ServicePointManager.FindServicePoint(new Uri(url)).CloseConnectionGroup("Calrivel");
                    return address;
                }
            }
            catch (Exception e)
            {
                AppCoordinator.DebugOutput("GetPublicIp: " + e.Message);
                return "0.0.0.0";
            }
        }
        public bool IsConnected()
        {
            var publicIp = GetPublicIp();
            // Closing the group here also covers the failure path, where GetPublicIp returned
            // before closing it.
            ServicePointManager.FindServicePoint(new Uri("https://api.ipify.org")).CloseConnectionGroup("Calrivel");
            AppCoordinator.DebugOutput(System.DateTime.Now.ToString("h:mm:ss ") + publicIp);
            // Any answer other than the failure value counts as connected; the text is not checked
            // to be an address.
            if (publicIp != null && publicIp != "0.0.0.0")
            {
                AppCoordinator.DebugOutput("Internet true");
                return true;
            }
            else
            {
                AppCoordinator.DebugOutput("Internet false");
                return false;
            }
        
        }

    }
}
