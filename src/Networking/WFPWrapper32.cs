/*
 * Calls the native filtering library directly, keeping one engine handle and one result code in
 * static fields that every operation shares. Each operation opens the engine if the handle is
 * zero, presets hresult to the invalid-handle code, and calls the matching native function only
 * when a handle exists. It then logs the outcome and maps it to a return code. WFPWrapper's
 * constructor and OpenEngine also write engineHandle, and WFPWrapper.hresult reads the result code
 * back, so both fields are used across the two classes.
 */
using System;
using System.Runtime.InteropServices;
using System.Net.Sockets;

namespace Calrivel.Networking
{
    /// <summary>
    /// P/Invoke bindings to the native filtering library for 32-bit systems, plus wrappers that
    /// open the engine on demand. Each wrapper returns 0 on success, -1 when the native call
    /// returns nonzero or no engine could be opened, and -3 when it throws.
    /// </summary>
    static class WFPWrapper32 {
        /// <summary>
        /// Raw result of the last native operation, 0 meaning success; openEngine and CloseEngine
        /// leave it unchanged.
        /// </summary>
        public static UInt32 hresult;

        /// <summary>
        /// Stored in hresult by an operation that finds no engine open, so that it reports failure.
        /// </summary>
        const UInt32 ERROR_INVALID_HANDLE = 6;

        /// <summary>
        /// Each import is resolved by its method name in the named DLL when first called. A missing
        /// library or entry point therefore surfaces as an exception at that call, which the
        /// operations below turn into -3. A return of IntPtr.Zero from openEngine is treated as
        /// failure.
        /// </summary>
        [DllImport("LinkworkWFPLibrary.dll")]
        public static extern IntPtr openEngine();

        /// <summary>
        /// CloseEngine discards this result.
        /// </summary>
        [DllImport("LinkworkWFPLibrary.dll")]
        public static extern UInt32 closeEngine(IntPtr engineHandle);

        [DllImport("LinkworkWFPLibrary.dll")]
        public static extern UInt32 enableSplitTunneling(IntPtr engineHandle);

        [DllImport("LinkworkWFPLibrary.dll")]
        public static extern UInt32 disableSplitTunneling(IntPtr engineHandle);

        [DllImport("LinkworkWFPLibrary.dll")]
        public static extern UInt32 blockInternet(IntPtr engineHandle);

        [DllImport("LinkworkWFPLibrary.dll")]
        public static extern UInt32 unblockInternet(IntPtr engineHandle);

        [DllImport("LinkworkWFPLibrary.dll")]
        public static extern UInt32 reloadConfig(IntPtr engineHandle);

        [DllImport("LinkworkWFPLibrary.dll")]
        public static extern UInt32 reloadBlockConfig(IntPtr engineHandle);

        [DllImport("LinkworkWFPLibrary.dll")]
        public static extern UInt32 enableBindCallout(IntPtr engineHandle);

        [DllImport("LinkworkWFPLibrary.dll")]
        public static extern UInt32 disableBindCallout(IntPtr engineHandle);
        /// <summary>
        /// IntPtr.Zero means no engine is open; every operation checks this before calling native
        /// code, and CloseEngine resets it after a successful close.
        /// </summary>
        public static IntPtr engineHandle = IntPtr.Zero;

        /// <summary>
        /// With no handle and openEngine returning IntPtr.Zero, hresult stays 6, the log reads Fail
        /// 6 and the result is -1. With a handle and enableSplitTunneling returning 0, the result
        /// is 0.
        /// </summary>
        public static int SplitTunnelOn() {
            try {

                if (engineHandle == IntPtr.Zero) {
                    // Opening on demand lets an operation work even if the engine was not opened
                    // at startup or has been closed since.
                    engineHandle = openEngine();
                }

                // The preset makes a missing handle look like a native failure, so the check below
                // reports -1 instead of reusing the previous call's result.
                hresult = ERROR_INVALID_HANDLE;
                if (engineHandle != IntPtr.Zero) {
                    hresult = enableSplitTunneling(engineHandle);
                }

            }
            catch(Exception ex)
            {
                AppCoordinator.DebugOutput("SplitTunnelOn: Exception " + ex.Message);
                // A handle opened above is kept, and hresult may hold the preset or an earlier
                // value.
                return -3;
            }

            if (hresult == 0) {
                AppCoordinator.DebugOutput("SplitTunnelOn: Success " + hresult.ToString());
                return 0;
            } else {
                AppCoordinator.DebugOutput("SplitTunnelOn: Fail " + hresult.ToString());
                return -1;
            }
        }

        public static int SplitTunnelOff() {
            try {

                if (engineHandle == IntPtr.Zero) {
                    // If this open fails, the handle stays zero and the next operation tries
                    // again.
                    engineHandle = openEngine();
                }

                hresult = ERROR_INVALID_HANDLE;
                if (engineHandle != IntPtr.Zero) {
                    hresult = disableSplitTunneling(engineHandle);
                }

            }
            catch (Exception ex)
            {
                AppCoordinator.DebugOutput("SplitTunnelOff: Exception " + ex.Message);
                return -3;
            }

            if (hresult == 0) {
                AppCoordinator.DebugOutput("SplitTunnelOff: Success " + hresult.ToString());
                return 0;
            } else {
                AppCoordinator.DebugOutput("SplitTunnelOff: Fail " + hresult.ToString());
                return -1;
            }
        }

        /// <summary>
        /// Same open-then-call sequence, calling blockInternet. Because hresult is overwritten on
        /// each call, WFPWrapper.hresult reflects only the latest operation.
        /// </summary>
        public static int BlockInternet() {
            try {

                if (engineHandle == IntPtr.Zero) {
                    engineHandle = openEngine();
                }

                hresult = ERROR_INVALID_HANDLE;
                if (engineHandle != IntPtr.Zero) {
                    hresult = blockInternet(engineHandle);
                }

            }
            catch (Exception ex)
            {
                AppCoordinator.DebugOutput("BlockInternet: Exception " + ex.Message);
                return -3;
            }

            if (hresult == 0) {
                AppCoordinator.DebugOutput("BlockInternet: Success " + hresult.ToString());
                return 0;
            } else {
                AppCoordinator.DebugOutput("BlockInternet: Fail " + hresult.ToString());
                return -1;
            }
        }

        /// <summary>
        /// Counterpart of BlockInternet, using the same shared handle and return codes.
        /// </summary>
        public static int UnblockInternet() {
            try {

                if (engineHandle == IntPtr.Zero) {
                    engineHandle = openEngine();
                }

                hresult = ERROR_INVALID_HANDLE;
                if (engineHandle != IntPtr.Zero) {
                    hresult = unblockInternet(engineHandle);
                }

            }
            catch (Exception ex)
            {
                AppCoordinator.DebugOutput("UnblockInternet: Exception " + ex.Message);
                return -3;
            }

            if (hresult == 0) {
                AppCoordinator.DebugOutput("UnblockInternet: Success " + hresult.ToString());
                return 0;
            } else {
                AppCoordinator.DebugOutput("UnblockInternet: Fail " + hresult.ToString());
                return -1;
            }
        }

        /// <summary>
        /// Calls reloadConfig on the shared handle, with the same presets and codes.
        /// </summary>
        public static int ReloadConfig() {
            try {

                if (engineHandle == IntPtr.Zero) {
                    engineHandle = openEngine();
                }

                hresult = ERROR_INVALID_HANDLE;
                if (engineHandle != IntPtr.Zero) {
                    hresult = reloadConfig(engineHandle);
                }

            }
            catch (Exception ex)
            {
                AppCoordinator.DebugOutput("ReloadConfig: Exception " + ex.Message);
                return -3;
            }

            if (hresult == 0) {
                AppCoordinator.DebugOutput("ReloadConfig: Success " + hresult.ToString());
                return 0;
            } else {
                AppCoordinator.DebugOutput("ReloadConfig: Fail " + hresult.ToString());
                return -1;
            }
        }
        /// <summary>
        /// Calls reloadBlockConfig on the shared handle, with the same presets and codes.
        /// </summary>
        public static int ReloadBlockConfig() {
            try {

                if (engineHandle == IntPtr.Zero) {
                    engineHandle = openEngine();
                }

                hresult = ERROR_INVALID_HANDLE;
                if (engineHandle != IntPtr.Zero) {
                    hresult = reloadBlockConfig(engineHandle);
                }

            }
            catch (Exception ex)
            {
                AppCoordinator.DebugOutput("ReloadBlockConfig: Exception " + ex.Message);
                return -3;
            }

            if (hresult == 0) {
                AppCoordinator.DebugOutput("ReloadBlockConfig: Success " + hresult.ToString());
                return 0;
            } else {
                AppCoordinator.DebugOutput("ReloadBlockConfig: Fail " + hresult.ToString());
                return -1;
            }
        }

        /// <summary>
        /// Errors from the native close are logged and not rethrown, so callers never see an
        /// exception here. The handle is cleared, so the next call opens the engine again.
        /// </summary>
        public static void CloseEngine() {
            try {

                // The handle is passed as it stands, including IntPtr.Zero.
                closeEngine(engineHandle);
                // Skipped when closeEngine throws, so the old handle is then kept and later
                // operations reuse it.
                engineHandle = IntPtr.Zero;

            }
            catch (Exception ex)
            {
                AppCoordinator.DebugOutput("CloseEngine: " + ex.Message);
            }
            AppCoordinator.DebugOutput("CloseEngine: Success " + hresult.ToString());
        }

    }
}
