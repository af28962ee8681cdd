using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Calrivel.Networking.VPN;

namespace Calrivel.Networking
{
    public enum NetworkTypes
    {
        Ethernet,
        Wireless,
        Other
    }

    /// <summary>
    /// A network adapter that is up, with the interface number that "route ... if" takes.
    /// </summary>
    public class NetworkAdapter
    {
        public NetworkTypes Type { get; set; }
        public int InterfaceNumber { get; set; }
    }

    /// <summary>
    /// The machine's network adapters, the split-tunnelling driver's binding to them, and the
    /// watches on network changes.
    /// </summary>
    static class NetworkAdaptersHandler
    {
        public static event Action OnWireguardGone;

        private static List<NetworkAdapter> adapters;
        private static bool monitoring;
        private static bool monitoringWireguard;

        public static bool TapAdapterPresent()
        {
            return new OpenVPNManager().TapAdapterExists();
        }

        /// <summary>
        /// The list read on the first call, so that the adapters seen before a tunnel came up are
        /// the ones returned; refresh reads them again.
        /// </summary>
        public static IEnumerable<NetworkAdapter> getNetworkInterfaces(bool refresh)
        {
            if (adapters == null || refresh)
            {
                adapters = new List<NetworkAdapter>();
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                {
                    try
                    {
                        adapters.Add(new NetworkAdapter()
                        {
                            Type = adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? NetworkTypes.Ethernet : adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? NetworkTypes.Wireless : NetworkTypes.Other,
                            InterfaceNumber = adapter.GetIPProperties().GetIPv4Properties().Index
                        });
                    }
                    catch (Exception e)
                    {
                        AppCoordinator.DebugOutput("getNetworkInterfaces " + adapter.Name + ": " + e.Message);
                    }
                }
            }
            return adapters;
        }

        /// <summary>
        /// Turns the split-tunnelling driver's bind callout on or off, on the engine that WFPWrapper
        /// opened, opening it first when no handle is stored yet.
        /// </summary>
        public static void HandleSplitNetworkingDriver(bool enable)
        {
            try
            {
                if ((WFPWrapper.isARM64() ? WFPWrapperARM64.engineHandle : WFPWrapper.is64bits() ? WFPWrapper64.engineHandle : WFPWrapper32.engineHandle) == IntPtr.Zero)
                    WFPWrapper.OpenEngine();
                if (WFPWrapper.isARM64())
                    WFPWrapperARM64.hresult = enable ? WFPWrapperARM64.enableBindCallout(WFPWrapperARM64.engineHandle) : WFPWrapperARM64.disableBindCallout(WFPWrapperARM64.engineHandle);
                else if (WFPWrapper.is64bits())
                    WFPWrapper64.hresult = enable ? WFPWrapper64.enableBindCallout(WFPWrapper64.engineHandle) : WFPWrapper64.disableBindCallout(WFPWrapper64.engineHandle);
                else
                    WFPWrapper32.hresult = enable ? WFPWrapper32.enableBindCallout(WFPWrapper32.engineHandle) : WFPWrapper32.disableBindCallout(WFPWrapper32.engineHandle);
                AppCoordinator.DebugOutput("Split networking driver " + (enable ? "on " : "off ") + WFPWrapper.hresult);
            }
            catch (Exception e)
            {
                AppCoordinator.DebugOutput("HandleSplitNetworkingDriver: " + e.Message);
            }
        }

        /// <summary>
        /// While split tunnelling is on, a network change reads the adapters again and reloads the
        /// driver's config.
        /// </summary>
        public static void StartMonitoring()
        {
            if (!monitoring)
            {
                monitoring = true;
                NetworkChange.NetworkAddressChanged += NetworkChanged;
            }
        }

        public static void StopMonitoring()
        {
            monitoring = false;
            NetworkChange.NetworkAddressChanged -= NetworkChanged;
        }

        private static void NetworkChanged(object sender, EventArgs e)
        {
            getNetworkInterfaces(true);
            WFPWrapper.ReloadConfig();
        }

        public static void StartMonitoringWireguard()
        {
            if (!monitoringWireguard)
            {
                monitoringWireguard = true;
                NetworkChange.NetworkAddressChanged += WireguardCheck;
            }
        }

        public static void StopMonitoringWireguard()
        {
            monitoringWireguard = false;
            NetworkChange.NetworkAddressChanged -= WireguardCheck;
        }

        private static void WireguardCheck(object sender, EventArgs e)
        {
            if (!WireguardVPNManager.TunnelUp())
                OnWireguardGone?.Invoke();
        }
    }
}
