/*
 * Declares P/Invoke entry points into the radepna native library, plus a flag saying whether that
 * library could be loaded from the configured path. IsInstalled loads the library under a lock and
 * caches success. A failed load leaves the flag false, so each later read tries again. The
 * RADE_OFFLINE_APP layout and the enumerate/free pair describe offline apps; the
 * DeployStart/Status/Close trio drives a deployment through an opaque handle.
 */
namespace Lanrora.Streaming
{
    using System;
    using System.Runtime.InteropServices;
    using Lanrora.Logger;

    /// <summary>
    /// Rade native DLL functions
    /// </summary>
    internal static class RadePnaDLL
    {
        /// <summary>
        /// Inside this class it only ever goes from false to true, and only once a LoadLibrary call
        /// has succeeded.
        /// </summary>
        internal static bool _IsInstalled = false;

        /// <summary>
        /// Sequential layout keeps the fields in native order; the IntPtr fields are raw native
        /// pointers and handles, not managed strings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class RADE_OFFLINE_APP
        {
            public IntPtr pszBrowserName;       // Browser name
            public IntPtr pszFriendlyName;      // Friendly name
            public IntPtr pszInitialApp;        // Initial or alternate app
            public IntPtr pszFarm;              // farm name
            public IntPtr pszPkgLocation;       // Software cache location
            public IntPtr hIcon;                // HICON
            public uint dwLicenseDaysLeft;      // days left
            public uint dwLicensePeriod;        // license period
            public uint dwDownloadPercent;      // RADE_DEPLOYSTATUS_DOWNLOADING
        }

        public static bool IsInstalled
        {
            get
            {
                // The lock serialises first-time loads, so concurrent readers do not each call
                // LoadLibrary and each log a failure.
                lock (lockObject)
                {
                    if (!_IsInstalled)
                    {
                        // The configured path is environment-expanded first, since LoadLibrary
                        // takes a literal path; the returned module handle is never released here.
                        if (LoadLibrary(Utils.ExpandEnvironmentVariables(Config.CitrixRadePnaDll)) == IntPtr.Zero)
                        {
                            Tracer.Rade.Trace("Failed to load RadePNA.dll");
                        }
                        else
                        {
                            _IsInstalled = true;
                        }
                    }
                    return _IsInstalled;
                }
            }
        }

        private static readonly object lockObject = new object();
        /// <summary>
        /// CharSet.Auto selects the wide LoadLibraryW entry point on Unicode Windows.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// fIsRadFile is marshalled as a 4-byte Win32 BOOL; a zero return means success in
        /// RadeProgress.Refresh, and the handle is later released with RadePNA_DeployClose.
        /// </summary>
        [DllImport("radepna.dll")]
        internal static extern uint RadePNA_DeployStart([MarshalAs(UnmanagedType.LPWStr)] string radFileName, out IntPtr handle, [MarshalAs(UnmanagedType.Bool)] bool fIsRadFile);

        [DllImport("radepna.dll")]
        internal static extern uint RadePNA_DeployStatus(IntPtr handle, out uint percentage);

        [DllImport("radepna.dll")]
        internal static extern uint RadePNA_DeployClose(IntPtr handle);

        /// <summary>
        /// Returns a native array of count entries, released with RadePNA_OfflineAppsFree using the
        /// same pointer and count.
        /// </summary>
        [DllImport("radepna.dll")]
        internal static extern uint RadePNA_OfflineAppsEnum(out IntPtr offlineAppData, out uint count);

        [DllImport("radepna.dll")]
        internal static extern void RadePNA_OfflineAppsFree(IntPtr offlineAppData, uint count);

        [DllImport("radepna.dll")]
        internal static extern uint RadePNA_RenewOfflineLicense([MarshalAs(UnmanagedType.LPWStr)] string radFileName);

        [DllImport("radepna.dll")]
        internal static extern uint RadePNA_OfflineAppDelete([MarshalAs(UnmanagedType.LPWStr)] string appName);

        [DllImport("radepna.dll")]
        internal static extern uint Anthem_DeployStart([MarshalAs(UnmanagedType.LPWStr)] string radFileName, out IntPtr handle);
    }
}
