/*
 * Routes filtering requests from the rest of the program to one of three platform-specific native
 * wrappers. The wrapper is chosen on every call by checking isARM64 first and then whether the
 * operating system is 64-bit. The static constructor runs once before any member is used: it tries
 * to start the named Windows service through a shared ServiceController and, if that succeeds,
 * opens the filtering engine in the selected wrapper. Each operation returns -2 while haveService
 * is false and otherwise passes through the wrapper's own result code. Only driverServiceExist
 * changes haveService, so the gate reflects the service state as of its last call.
 */
using System;
using System.ServiceProcess;

namespace Calrivel.Networking
{
    static class WFPWrapper {
        /// <summary>
        /// One controller is shared by the constructor, StartTunnelService, StopTunnelService and
        /// driverServiceExist, so a Status value cached by one of them is seen by the others until
        /// Refresh queries the service again.
        /// </summary>
        static ServiceController serviceController = new ServiceController();
        /// <summary>
        /// Starts true, so operations go through to the native wrappers until driverServiceExist
        /// finds the service stopped or missing; a failed start in the constructor does not clear
        /// it.
        /// </summary>
        static Boolean haveService = true;

        /// <summary>
        /// Opens the engine only when the service reached Running. An exception from openEngine,
        /// such as the native library failing to load, is logged and swallowed, which leaves the
        /// wrapper's handle as it was; for the 32-bit wrapper, later operations then open it on
        /// demand.
        /// </summary>
        static WFPWrapper() {

            // "." names the local machine; both names must be set before StartTunnelService reads
            // Status below.
            serviceController.MachineName = ".";
            serviceController.ServiceName = "MitevelWFPCallouts";

            if (StartTunnelService())
            {
                AppCoordinator.DebugOutput("WFP Service started");

                try
                {
                    // The ARM64 test comes first, so on an ARM64 system the 64-bit test is never
                    // consulted.
                    if (isARM64())
                    {
                        WFPWrapperARM64.engineHandle = WFPWrapperARM64.openEngine();
                    }
                    else if (is64bits())
                    {
                        WFPWrapper64.engineHandle = WFPWrapper64.openEngine();
                    }
                    else
                    {
                        WFPWrapper32.engineHandle = WFPWrapper32.openEngine();
                    }
                }
                catch (Exception ex)
                {
                    AppCoordinator.DebugOutput("WFPWrapper: openEngine " + ex.Message);
                }
            }
            else
            {
                AppCoordinator.DebugOutput("WFP Service not started");
            }
        }

        /// <summary>
        /// Not gated by haveService, so when an operation returns -2 this still shows the result of
        /// an earlier native call; for the 32-bit wrapper, 0 means success and 6 means no engine
        /// was open.
        /// </summary>
        public static UInt32 hresult
        {
            get
            {
                if (isARM64())
                {
                    return WFPWrapperARM64.hresult;
                }
                else
                {
                    if (is64bits())
                    {
                        return WFPWrapper64.hresult;
                    }
                    else
                    {
                        return WFPWrapper32.hresult;
                    }
                }

            }
        }

        /// <summary>
        /// Reports the operating system's bitness, not the process's: a 32-bit process on 64-bit
        /// x86 Windows gets false from isARM64 and true here, and is routed to WFPWrapper64.
        /// </summary>
        public static bool is64bits()
        {   
            return Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// Reads the processor architecture recorded in the assembly that defines string, that is,
        /// the core library loaded into this process. Only X86 and Amd64 yield false; every other
        /// value yields true and sends the call to WFPWrapperARM64.
        /// </summary>
        public static bool isARM64()
        {
            var arch = typeof(string).Assembly.GetName().ProcessorArchitecture;
            if (arch == System.Reflection.ProcessorArchitecture.X86 || arch == System.Reflection.ProcessorArchitecture.Amd64)
            {
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Returns -2 without touching the native layer when haveService is false; otherwise it
        /// returns the wrapper's code, which for the 32-bit wrapper is 0, -1 or -3.
        /// </summary>
        public static int SplitTunnelOn() {
            if (!haveService)
                return -2;

            if (isARM64())
            {
                return WFPWrapperARM64.SplitTunnelOn();
            }
            else
            {
                if (is64bits())
                {
                    return WFPWrapper64.SplitTunnelOn();
                }
                else
                {
                    return WFPWrapper32.SplitTunnelOn();
                }
            }
        }

        /// <summary>
        /// Same gate and dispatch as SplitTunnelOn, turning split tunneling off.
        /// </summary>
        public static int SplitTunnelOff() {
            if (!haveService)
                return -2;

            if (isARM64())
            {
                return WFPWrapperARM64.SplitTunnelOff();
            }
            else
            {
                if (is64bits())
                {
                    return WFPWrapper64.SplitTunnelOff();
                }
                else
                {
                    return WFPWrapper32.SplitTunnelOff();
                }
            }
        }

        /// <summary>
        /// When haveService is false nothing reaches the native layer and the caller gets -2, so
        /// callers must check the result before assuming traffic is blocked.
        /// </summary>
        public static int BlockInternet() {
            if (!haveService)
                return -2;

            if (isARM64())
            {
                return WFPWrapperARM64.BlockInternet();
            }
            else
            {
                if (is64bits())
                {
                    return WFPWrapper64.BlockInternet();
                }
                else
                {
                    return WFPWrapper32.BlockInternet();
                }
            }
        }

        /// <summary>
        /// Counterpart of BlockInternet through the same gate and dispatch.
        /// </summary>
        public static int UnblockInternet() {
            if (!haveService)
                return -2;

            if (isARM64())
            {
                return WFPWrapperARM64.UnblockInternet();
            }
            else
            {
                if (is64bits())
                {
                    return WFPWrapper64.UnblockInternet();
                }
                else
                {
                    return WFPWrapper32.UnblockInternet();
                }
            }
        }
        /// <summary>
        /// Passes a configuration reload to the selected wrapper; -2 when haveService is false.
        /// </summary>
        public static int ReloadConfig() {
            if (!haveService)
                return -2;

            if (isARM64())
            {
                return WFPWrapperARM64.ReloadConfig();
            }
            else
            {
                if (is64bits())
                {
                    return WFPWrapper64.ReloadConfig();
                }
                else
                {
                    return WFPWrapper32.ReloadConfig();
                }
            }
        }
        /// <summary>
        /// Same as ReloadConfig for the block configuration.
        /// </summary>
        public static int ReloadBlockConfig() {
            if (!haveService)
                return -2;

            if (isARM64())
            {
                return WFPWrapperARM64.ReloadBlockConfig();
            }
            else
            {
                if (is64bits())
                {
                    return WFPWrapper64.ReloadBlockConfig();
                }
                else
                {
                    return WFPWrapper32.ReloadBlockConfig();
                }
            }
        }
        /// <summary>
        /// Returns without closing anything when haveService is false, so a handle opened while the
        /// service was up stays held in the wrapper.
        /// </summary>
        public static void CloseEngine() {
            if (!haveService)
                return;
            if (isARM64())
            {
                WFPWrapperARM64.CloseEngine();
            }
            else
            {
                if (is64bits())
                {
                    WFPWrapper64.CloseEngine();
                }
                else
                {
                    WFPWrapper32.CloseEngine();
                }
            }
        }
        /// <summary>
        /// Replaces the selected wrapper's engineHandle and returns nothing, so a failed open shows
        /// only as IntPtr.Zero in that field. Unlike in the constructor, an exception from
        /// openEngine reaches the caller.
        /// </summary>
        public static void OpenEngine() {
            if (!haveService)
                return;
            if (isARM64())
            {
                WFPWrapperARM64.engineHandle = WFPWrapperARM64.openEngine();
            }
            else
            {
                if (is64bits())
                {
                    WFPWrapper64.engineHandle = WFPWrapper64.openEngine();
                }
                else
                {
                    WFPWrapper32.engineHandle = WFPWrapper32.openEngine();
                }
            }
        }

        // Returns true if the tunnel service is started upon exit
        public static bool StartTunnelService() {

            try {
                // Any state other than Running or StartPending, such as Stopped or Paused,
                // triggers Start. WaitForStatus gives up after 30 s with a TimeoutException, so a
                // service that fails while starting ends in the catch below.
                if (serviceController.Status != ServiceControllerStatus.Running && serviceController.Status != ServiceControllerStatus.StartPending)
                {
                    serviceController.Start();
                    serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    // Reached only when WaitForStatus returned, which it does only once the
                    // service is Running.
                    return true;
                }

                // Status still holds the value read by the check above, since nothing refreshes it
                // in between.
                if (serviceController.Status == ServiceControllerStatus.StartPending) 
                {
                    serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }

                // Reached with Running, or after a successful wait from StartPending, so this test
                // holds and the method returns true; a timeout during the wait goes to the catch
                // instead.
                if (serviceController.Status == ServiceControllerStatus.Running) 
                {
                    return true;

                }
            } catch (Exception ex) {
                // Status throws InvalidOperationException when the service isn't installed, Start
                // throws when the service can't start, and WaitForStatus when it doesn't reach
                // Running in time. All cases end here and return false.
                AppCoordinator.DebugOutput("Tunnel Service Start:" + ex.Message);
            }
            // Only the catch path gets here.
            return false;
        }
        
        /// <summary>
        /// Requests a stop without waiting for it to finish, so StopPending counts as success.
        /// Returns 0 when the service is stopped or stopping, -1 when it reports another state
        /// after the request, and -3 when Status or Stop throws. It neither checks nor changes
        /// haveService.
        /// </summary>
        public static int StopTunnelService() {

            try
            {
                if (serviceController.Status != ServiceControllerStatus.Stopped && serviceController.Status != ServiceControllerStatus.StopPending)
                {
                    serviceController.Stop();
                }

            }
            catch (Exception ex)
            {
                AppCoordinator.DebugOutput("StopTunnelService: Exception " + ex.Message);
                return -3;
            }

            // The result is the state the service reports after the request, not a native result
            // left by an earlier wrapper call.
            serviceController.Refresh();
            if (serviceController.Status == ServiceControllerStatus.Stopped || serviceController.Status == ServiceControllerStatus.StopPending)
            {
                AppCoordinator.DebugOutput("StopTunnelService: Success " + serviceController.Status.ToString());
                return 0;
            }
            else
            {
                AppCoordinator.DebugOutput("StopTunnelService: Fail " + serviceController.Status.ToString());
                return -1;
            }
        }

        /// <summary>
        /// Returns whether the service is present and not Stopped, and stores that in haveService,
        /// the gate for every operation above.
        /// </summary>
        public static bool driverServiceExist()
        {
            try
            { 
                // A stopped service counts as missing, so every wrapper call returns -2 until this
                // runs again with the service up. Refresh makes Status ask the service again
                // instead of returning the state read earlier.
                serviceController.Refresh();
                // StartPending, StopPending, Paused and Running all count as present.
                if (serviceController.Status == ServiceControllerStatus.Stopped)
                {
                    haveService = false;
                }
                else
                {
                    haveService = true;
                }
                return haveService;
            }
            catch (InvalidOperationException)
            {
                // Only InvalidOperationException is caught here, marking the service as missing;
                // any other exception from Refresh or Status reaches the caller and leaves
                // haveService unchanged.
                haveService = false;
                return false;
            }
        }

    }
}
