namespace Lanrora.Install.Env
{
    using System;
    using Microsoft.Win32;

    /// <summary>
    /// Each app's install values, kept in HKEY_CURRENT_USER under a key named by the app's
    /// LocalRegistryKey. The jobs' threads reach them at once, and Mono's registry is not safe for
    /// that, so each access holds a lock.
    /// </summary>
    public static class Installer
    {
        public const string AppsKey = @"Software\Lanrora\Apps";

        private static readonly object registryLock = new object();

        /// <summary>
        /// Marks the app as deployed for offline use and records its RID, so that the package
        /// written for the app by key can be found again by RID.
        /// </summary>
        public static void SetRadeDeployApp_ByReg(string reg, string rid)
        {
            SetValue(reg, "RadeDeployApp", 1);
            SetValue(reg, "RID", rid);
        }

        public static bool GetRadeDeployApp_ByReg(string reg)
        {
            return GetFlag(reg, "RadeDeployApp");
        }

        public static void ClearRadeDeployAppFlag_ByReg(string reg)
        {
            SetValue(reg, "RadeDeployApp", null);
        }

        public static bool GetRadeDeployComplete_ByReg(string reg)
        {
            return GetFlag(reg, "RadeDeployComplete");
        }

        public static void SetRadeDeployComplete_ByReg(string reg, bool complete)
        {
            SetValue(reg, "RadeDeployComplete", complete ? 1 : 0);
        }

        public static void SetUpdatePackage_ByReg(string reg, bool update)
        {
            SetValue(reg, "UpdatePackage", update ? 1 : 0);
        }

        public static string GetDownloadError_ByReg(string reg)
        {
            return GetValue(reg, "DownloadError") as string;
        }

        public static void SetDownloadError_ByReg(string reg, string error)
        {
            SetValue(reg, "DownloadError", error);
        }

        public static void SetRadePackage_ByReg(string reg, string packageLocation)
        {
            SetValue(reg, "RadePackage", packageLocation);
        }

        /// <summary>
        /// The package location last written for the app whose recorded RID is this one, ignoring
        /// case; null when there is none.
        /// </summary>
        public static string GetRadePackage(string rid)
        {
            lock (registryLock)
            {
                using (RegistryKey apps = Registry.CurrentUser.OpenSubKey(AppsKey))
                {
                    if (apps == null)
                    {
                        return null;
                    }
                    foreach (string name in apps.GetSubKeyNames())
                    {
                        using (RegistryKey key = apps.OpenSubKey(name))
                        {
                            if (String.Equals(key?.GetValue("RID") as string, rid, StringComparison.OrdinalIgnoreCase))
                            {
                                return key.GetValue("RadePackage") as string;
                            }
                        }
                    }
                    return null;
                }
            }
        }

        private static bool GetFlag(string reg, string name)
        {
            return GetValue(reg, name) is int value && value != 0;
        }

        /// <summary>
        /// Null when the app's key or the value is missing.
        /// </summary>
        private static object GetValue(string reg, string name)
        {
            lock (registryLock)
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(AppsKey + "\\" + reg))
                {
                    return key?.GetValue(name);
                }
            }
        }

        /// <summary>
        /// A null value removes it.
        /// </summary>
        private static void SetValue(string reg, string name, object value)
        {
            lock (registryLock)
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AppsKey + "\\" + reg))
                {
                    if (value == null)
                    {
                        key.DeleteValue(name, false);
                    }
                    else
                    {
                        key.SetValue(name, value);
                    }
                }
            }
        }
    }
}
