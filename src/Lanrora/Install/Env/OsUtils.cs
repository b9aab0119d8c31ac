namespace Lanrora.Install.Env
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using Microsoft.Win32;

    public static class OsUtils
    {
        /// <summary>
        /// The LANGID of the current culture.
        /// </summary>
        public static uint GetUserDefaultLangID()
        {
            return (uint)CultureInfo.CurrentCulture.LCID & 0xFFFF;
        }

        /// <summary>
        /// The service pack number comes from the OS version; the machine is a workstation unless
        /// the OS's product type in the registry names a server.
        /// </summary>
        public static void GetExtendedOSInfo(out bool isWorkstation, out int servicePack)
        {
            string digits = new string(Environment.OSVersion.ServicePack.Where(Char.IsDigit).ToArray());
            servicePack = digits.Length > 0 ? int.Parse(digits) : 0;
            string productType = null;
            try
            {
                productType = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\ProductOptions", "ProductType", null) as string;
            }
            catch (Exception)
            {
                // No product type: a workstation.
            }
            isWorkstation = productType == null || productType.Equals("WinNT", StringComparison.OrdinalIgnoreCase);
        }

        public static bool Is64BitMachine()
        {
            return Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// Creates a new empty temporary file and returns its path.
        /// </summary>
        public static string GenTempFile()
        {
            return Path.GetTempFileName();
        }
    }
}
