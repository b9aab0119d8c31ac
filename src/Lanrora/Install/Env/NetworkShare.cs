namespace Lanrora.Install.Env
{
    using System;
    using System.IO;
    using Lanrora.Logger;

    /// <summary>
    /// Reaches the share that holds a package. A failure is recorded as a login failure; while one
    /// is recorded, a background call that is not forced gives up without trying.
    /// </summary>
    public static class NetworkShare
    {
        private static volatile bool authFailure;

        public static bool Connect(string path, bool foreground, bool force)
        {
            if (authFailure && !foreground && !force)
            {
                Tracer.Rade.Trace("Login to the share of {0} failed before; skip", path);
                return false;
            }
            try
            {
                if (Directory.Exists(Path.GetDirectoryName(path)))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Tracer.Rade.NetworkError(e, "Connect {0}", path);
            }
            authFailure = true;
            return false;
        }

        public static void ClearAuthFailure()
        {
            authFailure = false;
        }
    }
}
