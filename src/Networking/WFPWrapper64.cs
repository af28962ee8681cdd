/*
 * Drives a native filtering library through one shared engine handle. Each public operation opens
 * the engine on first use, calls one native function with the handle, stores the returned status
 * in hresult, logs the outcome through AppCoordinator.DebugOutput and returns 0 for a zero status,
 * -1 for any other status or no engine, and -3 for an exception. No call has to come first, since
 * every operation opens the engine itself. CloseEngine releases the handle and resets it, so the
 * next operation starts with a fresh open.
 */
using System;
using System.Runtime.InteropServices;

namespace Calrivel.Networking
{
    static class WFPWrapper64
    {
        /// <summary>
        /// Status of the latest native call, read right after it to pick the return code. Because
        /// it is static, any caller sees the value of whichever operation wrote last. CloseEngine
        /// never writes it, and an exception thrown by openEngine leaves it holding the previous
        /// operation's status.
        /// </summary>
        public static UInt32 hresult;

        /// <summary>
        /// Stored in hresult by an operation that finds no engine open, so that it reports failure.
        /// </summary>
        const UInt32 ERROR_INVALID_HANDLE = 6;
        
        /// <summary>
        /// Each entry point is resolved by name when it is first called, so a missing DLL or export
        /// surfaces as an exception inside the callers' try blocks and yields -3.
        /// </summary>
        [DllImport("MitevelWFPLibraryx64.dll")]
        public static extern IntPtr openEngine();

        [DllImport("MitevelWFPLibraryx64.dll")]
        public static extern UInt32 closeEngine(IntPtr engineHandle);

        [DllImport("MitevelWFPLibraryx64.dll")]
        public static extern UInt32 enableSplitTunneling(IntPtr engineHandle);

        [DllImport("MitevelWFPLibraryx64.dll")]
        public static extern UInt32 disableSplitTunneling(IntPtr engineHandle);

        [DllImport("MitevelWFPLibraryx64.dll")]
        public static extern UInt32 blockInternet(IntPtr engineHandle);

        [DllImport("MitevelWFPLibraryx64.dll")]
        public static extern UInt32 unblockInternet(IntPtr engineHandle);

        [DllImport("MitevelWFPLibraryx64.dll")]
        public static extern UInt32 reloadConfig(IntPtr engineHandle);

        [DllImport("MitevelWFPLibraryx64.dll")]
        public static extern UInt32 reloadBlockConfig(IntPtr engineHandle);

        [DllImport("MitevelWFPLibraryx64.dll")]
        public static extern UInt32 enableBindCallout(IntPtr engineHandle);

        [DllImport("MitevelWFPLibraryx64.dll")]
        public static extern UInt32 disableBindCallout(IntPtr engineHandle);

        /// <summary>
        /// One handle shared by all operations. IntPtr.Zero means no engine is open.
        /// </summary>
        public static IntPtr engineHandle = IntPtr.Zero;

        /// <summary>
        /// Turns split tunneling on through enableSplitTunneling. Suppose no engine is open and
        /// openEngine yields IntPtr.Zero: hresult stays 6, the log reads "SplitTunnelOn: Fail 6"
        /// and -1 is returned. engineHandle is still zero, so the next operation retries the open.
        /// With a live handle and a native status of 0, it logs "Success 0" and returns 0.
        /// </summary>
        public static int SplitTunnelOn()
        {
            try
            {
                // Only the first successful open stores a handle. Every later call reuses it
                // until CloseEngine clears it.
                if (engineHandle == IntPtr.Zero)
                {
                    engineHandle = openEngine();
                }

                // A zero result from openEngine skips the native call instead of passing a null
                // handle, and the call fails with ERROR_INVALID_HANDLE.
                hresult = ERROR_INVALID_HANDLE;
                if (engineHandle != IntPtr.Zero)
                {
                    hresult = enableSplitTunneling(engineHandle);
                }
            }
            catch (Exception e)
            {
                // Returning here skips the status check. hresult holds 6 if the native call threw
                // after the preset, or the earlier operation's value if openEngine threw before
                // it.
                AppCoordinator.DebugOutput("SplitTunnelOn: Exception " + e.Message.ToString());
                return -3;
            }

            // Zero is the only success value. Any nonzero status, 6 included, falls to the -1
            // branch and is logged as the raw number.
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
        /// Runs the same open, preset, call and map steps with disableSplitTunneling. It does not
        /// depend on SplitTunnelOn having run, because it opens the engine itself if needed.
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
        /// Same sequence with blockInternet. It shares engineHandle with the split-tunnel
        /// operations, so a handle opened by one of them is reused here and is closed for all of
        /// them by CloseEngine.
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
        /// Same sequence with unblockInternet, and it returns codes on the same 0, -1, -3 scheme as
        /// the other operations.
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
        /// Same sequence with reloadConfig. A failed open is reported as "ReloadConfig: Fail 6" and
        /// -1, the same as a native refusal with status 6.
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
        /// Same sequence with reloadBlockConfig. The log prefix names this method, so its lines can
        /// be told apart from ReloadConfig's.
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
        /// Hands the stored handle to closeEngine, then clears it so the next operation opens the
        /// engine again. Its return value is discarded, and the logged hresult comes from the
        /// previous operation.
        /// </summary>
        public static void CloseEngine()
        {
            // engineHandle is cleared only after closeEngine returns. If closeEngine throws, the
            // old handle is kept, and later operations go on using it instead of opening a new
            // one.
            try
            {
                closeEngine(engineHandle);
                engineHandle = IntPtr.Zero;
            }
            catch (Exception e)
            {
                AppCoordinator.DebugOutput("CloseEngine: " + e.Message);
            }

            // Runs after the catch too, so this line is written whether or not closeEngine threw.
            AppCoordinator.DebugOutput("CloseEngine: Success " + hresult.ToString());            
        }
    }
}
