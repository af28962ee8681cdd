using System;
using System.Reflection;
using System.Windows;
using Calrivel.Networking;
using Microsoft.Win32;

namespace Calrivel
{
    /// <summary>
    /// The start: hands the program to AppCoordinator, and lets it disconnect and release the
    /// firewall when the program ends.
    /// </summary>
    public partial class App : Application
    {
        private AppCoordinator coordinator;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            coordinator = new AppCoordinator();
            coordinator.Start();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            coordinator.Exit();
            base.OnExit(e);
        }

        public static string GetVersionString()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        }

        public static string getWindowsEdition()
        {
            return (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", "Windows");
        }

        public static bool isARM64()
        {
            return WFPWrapper.isARM64();
        }

        public static bool is64bits()
        {
            return WFPWrapper.is64bits();
        }

        /// <summary>
        /// Windows 10 and later name their major version in the registry; Environment.OSVersion
        /// reports 6 there unless the program declares Windows 10 support.
        /// </summary>
        public static int getWindowsMajorVersion()
        {
            object major = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentMajorVersionNumber", null);
            return major != null ? Convert.ToInt32(major) : Environment.OSVersion.Version.Major;
        }
    }
}
