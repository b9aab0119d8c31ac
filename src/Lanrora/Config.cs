namespace Lanrora
{
    using System;

    /// <summary>
    /// Settings of the streaming component. The host program sets them before it first uses the
    /// downloader; the defaults leave offline deployment on.
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// Path of the streaming client's RadePNA library; environment variables are expanded.
        /// </summary>
        public static string CitrixRadePnaDll = "RadePNA.dll";

        public static TimeSpan RadeStaleDelayBeforeError = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Null when off; "t" fakes an internal error and any other value a network error.
        /// </summary>
        public static string FakeStreamingErrors = null;

        public static bool TreatOfflineAppsAsOnline = false;

        public static bool DontDownloadOrUpdatePackages = false;

        public static int StreamingLicenseInteractiveRefreshLwmDays = 5;
    }
}
