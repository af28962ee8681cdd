/*
 * Wraps a native filtering library behind static operations that all follow one sequence. Each
 * opens the engine if engineHandle is zero, presets hresult to ERROR_INVALID_HANDLE, calls one
 * native function when a handle exists, then logs and maps the status. The handle and the last
 * status live in static fields shared by every caller in the process. No operation has to precede
 * another, since each opens the engine on demand, and a failed open leaves the handle zero so the
 * next call tries again. CloseEngine releases the handle for the next operation to reopen.
 */
using System;
using System.Runtime.InteropServices;

namespace Calrivel.Networking
{
    /// <summary>
    /// Static wrapper over the ARM64 filtering library. Every public operation shares one lazily
    /// opened engine handle and maps its outcome to 0 for success, -1 for a nonzero native status
    /// or no engine, and -3 for a managed exception.
    /// </summary>
    static class WFPWrapperARM64
    {
        /// <summary>
        /// Holds the raw status that decides each return code. It is assigned before the native
        /// call and again from its result, so after a normal return it reflects that operation.
        /// CloseEngine leaves it untouched, and a throw from openEngine leaves the prior
        /// operation's status in place.
        /// </summary>
        public static UInt32 hresult;

        /// <summary>
        /// Stored in hresult by an operation that finds no engine open, so that it reports failure.
        /// </summary>
        const UInt32 ERROR_INVALID_HANDLE = 6;
        
        /// <summary>
        /// Each import is bound by name on first use, so a missing library or export throws inside
        /// the calling operation's try and is reported as -3.
        /// </summary>
        [DllImport("MitevelWFPLibraryARM64.dll")]
        public static extern IntPtr openEngine();

        [DllImport("MitevelWFPLibraryARM64.dll")]
        public static extern UInt32 closeEngine(IntPtr engineHandle);

        [DllImport("MitevelWFPLibraryARM64.dll")]
        public static extern UInt32 enableSplitTunneling(IntPtr engineHandle);

        [DllImport("MitevelWFPLibraryARM64.dll")]
        public static extern UInt32 disableSplitTunneling(IntPtr engineHandle);

        [DllImport("MitevelWFPLibraryARM64.dll")]
        public static extern UInt32 blockInternet(IntPtr engineHandle);

        [DllImport("MitevelWFPLibraryARM64.dll")]
        public static extern UInt32 unblockInternet(IntPtr engineHandle);

        [DllImport("MitevelWFPLibraryARM64.dll")]
        public static extern UInt32 reloadConfig(IntPtr engineHandle);

        [DllImport("MitevelWFPLibraryARM64.dll")]
        public static extern UInt32 reloadBlockConfig(IntPtr engineHandle);

        [DllImport("MitevelWFPLibraryARM64.dll")]
        public static extern UInt32 enableBindCallout(IntPtr engineHandle);

        [DllImport("MitevelWFPLibraryARM64.dll")]
        public static extern UInt32 disableBindCallout(IntPtr engineHandle);

        /// <summary>
        /// IntPtr.Zero means no engine is open. The first operation that runs opens it, and
        /// later operations reuse the same handle until CloseEngine clears it.
        /// </summary>
        public static IntPtr engineHandle = IntPtr.Zero;

        /// <summary>
        /// Enables split tunneling. Suppose engineHandle is zero, openEngine returns a handle and
        /// enableSplitTunneling returns 0: the log shows "SplitTunnelOn: Success 0" and the method
        /// returns 0. If the native call instead returns 2, the log shows "Fail 2" and the result
        /// is -1.
        /// </summary>
        public static int SplitTunnelOn()
        {
            try
            {
                if (engineHandle == IntPtr.Zero)
                {
                    engineHandle = openEngine();
                }

                // A zero handle from openEngine means the open did not succeed, so the native
                // operation is not called with it and the call fails with ERROR_INVALID_HANDLE.
                hresult = ERROR_INVALID_HANDLE;
                if (engineHandle != IntPtr.Zero)
                {
                    hresult = enableSplitTunneling(engineHandle);
                }
            }
            catch (Exception e)
            {
                // The early return means the success check never runs for this call. If
                // enableSplitTunneling threw, hresult is still 6 from the preset.
                AppCoordinator.DebugOutput("SplitTunnelOn: Exception " + e.Message.ToString());
                return -3;
            }

            // Only an exact zero is success, so the nonzero preset of 6 doubles as the failure
            // marker when no engine is open.
            if (hresult == 0)
            {
                AppCoordinator.DebugOutput("SplitTunnelOn: Success " + hresult.ToString());
                return 0;
            }
            else
            {
                AppCoordinator.DebugOutput("SplitTunnelOn: Fail " + hresult.ToString());
                return -1;
            }
        }
        /// <summary>
        /// Mirrors SplitTunnelOn with disableSplitTunneling, and it can be called first because it
        /// performs the lazy open itself.
        /// </summary>
        public static int SplitTunnelOff()
        {
            try
            {
                if (engineHandle == IntPtr.Zero)
                {
                    engineHandle = openEngine();
                }

                hresult = ERROR_INVALID_HANDLE;
                if (engineHandle != IntPtr.Zero)
                {
                    hresult = disableSplitTunneling(engineHandle);
                }
            }
            catch (Exception e)
            {
                AppCoordinator.DebugOutput("SplitTunnelOff: Exception " + e.Message.ToString());
                return -3;
            }

            if (hresult == 0)
            {
                AppCoordinator.DebugOutput("SplitTunnelOff: Success " + hresult.ToString());
                return 0;
            }
            else
            {
                AppCoordinator.DebugOutput("SplitTunnelOff: Fail " + hresult.ToString());
                return -1;
            }
        }

        /// <summary>
        /// Calls blockInternet through the shared handle. A handle opened here is the same one the
        /// split-tunnel and reload operations reuse afterwards.
        /// </summary>
        public static int BlockInternet()
        {
            try
            {
                if (engineHandle == IntPtr.Zero)
                {
                    engineHandle = openEngine();
                }

                hresult = ERROR_INVALID_HANDLE;
                if (engineHandle != IntPtr.Zero)
                {
                    hresult = blockInternet(engineHandle);
                }
            }
            catch (Exception e)
            {
                AppCoordinator.DebugOutput("BlockInternet: Exception " + e.Message.ToString());
                return -3;
            }

            if (hresult == 0)
            {
                AppCoordinator.DebugOutput("BlockInternet: Success " + hresult.ToString());
                return 0;
            }
            else
            {
                AppCoordinator.DebugOutput("BlockInternet: Fail " + hresult.ToString());
                return -1;
            }
        }

        /// <summary>
        /// Calls unblockInternet with the same open, preset, call and map steps. It returns -1 both
        /// for a refused call and for a missing engine, so the return value alone cannot separate
        /// the two.
        /// </summary>
        public static int UnblockInternet()
        {
            try
            {
                if (engineHandle == IntPtr.Zero)
                {
                    engineHandle = openEngine();
                }

                hresult = ERROR_INVALID_HANDLE;
                if (engineHandle != IntPtr.Zero)
                {
                    hresult = unblockInternet(engineHandle);
                }
            }
            catch (Exception e)
            {
                AppCoordinator.DebugOutput("UnblockInternet: Exception " + e.Message.ToString());
                return -3;
            }

            if (hresult == 0)
            {
                AppCoordinator.DebugOutput("UnblockInternet: Success " + hresult.ToString());
                return 0;
            }
            else
            {
                AppCoordinator.DebugOutput("UnblockInternet: Fail " + hresult.ToString());
                return -1;
            }


        }

        /// <summary>
        /// Calls reloadConfig. Because the open happens here when needed, a reload right after
        /// CloseEngine opens a fresh engine before reloading.
        /// </summary>
        public static int ReloadConfig()
        {
            try
            {
                if (engineHandle == IntPtr.Zero)
                {
                    engineHandle = openEngine();
                }

                hresult = ERROR_INVALID_HANDLE;
                if (engineHandle != IntPtr.Zero)
                {
                    hresult = reloadConfig(engineHandle);
                }
            }
            catch (Exception e)
            {
                AppCoordinator.DebugOutput("ReloadConfig: Exception " + e.Message.ToString());
                return -3;
            }

            if (hresult == 0)
            {
                AppCoordinator.DebugOutput("ReloadConfig: Success " + hresult.ToString());
                return 0;
            }
            else
            {
                AppCoordinator.DebugOutput("ReloadConfig: Fail " + hresult.ToString());
                return -1;
            }
        }

        /// <summary>
        /// Calls reloadBlockConfig with the same steps. Its status lands in the shared hresult like
        /// the others, replacing whatever ReloadConfig or any earlier operation left there.
        /// </summary>
        public static int ReloadBlockConfig()
        {
            try
            {
                if (engineHandle == IntPtr.Zero)
                {
                    engineHandle = openEngine();
                }

                hresult = ERROR_INVALID_HANDLE;
                if (engineHandle != IntPtr.Zero)
                {
                    hresult = reloadBlockConfig(engineHandle);
                }
            }
            catch (Exception e)
            {
                AppCoordinator.DebugOutput("ReloadBlockConfig: Exception " + e.Message.ToString());
                return -3;
            }

            if (hresult == 0)
            {
                AppCoordinator.DebugOutput("ReloadBlockConfig: Success " + hresult.ToString());
                return 0;
            }
            else
            {
                AppCoordinator.DebugOutput("ReloadBlockConfig: Fail " + hresult.ToString());
                return -1;
            }
        }

        /// <summary>
        /// Passes the stored handle to closeEngine as is, then clears it so the next operation
        /// opens the engine again. The returned status is not assigned, so the final log line
        /// prints hresult from the previous operation.
        /// </summary>
        public static void CloseEngine()
        {
            // The reset follows closeEngine inside the try, so a throw from closeEngine skips it
            // and engineHandle keeps the old value for the next operation to reuse.
            try
            {
                closeEngine(engineHandle);
                engineHandle = IntPtr.Zero;
            }
            catch (Exception e)
            {
                AppCoordinator.DebugOutput("CloseEngine: " + e.Message);
            }

            // Reached after the catch as well, so this message appears even when closeEngine
            // threw.
            AppCoordinator.DebugOutput("CloseEngine: Success " + hresult.ToString());            
        }
    }
}
