/*
 * Runs the downloader once against apps named on the command line: each RID and profile pair
 * becomes a HostResource in one HostState, which is registered with the shared
 * RadeDeployDownloader. Main then waits for the deploy jobs, triggers upgrade detection, waits
 * again, and writes the downloader's XML dump, indented, to standard output. WaitAndPrint is the
 * waiting step, printing each resource's launch status, error and offline data once the jobs end.
 */
namespace Lanrora.Streaming.Example
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Xml;
    using Lanrora.Model;

    /// <summary>
    /// Plays the host program: one offline app per pair of arguments, its RID and the path of its
    /// package's .profile.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Arguments come in RID and profile pairs: none, or an odd count such as three, prints
            // usage and exits with 2.
            if (args.Length == 0 || args.Length % 2 != 0)
            {
                Console.Error.WriteLine("usage: Lanrora.Streaming.Example.exe RID PROFILE [RID PROFILE ...]");
                return 2;
            }
            // Set before the downloader is first used, pointing at the library beside the
            // executable.
            Config.CitrixRadePnaDll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libradepna.so");
            var provider = new HostRadProvider();
            var state = new HostState();
            for (int i = 0; i < args.Length; i += 2)
            {
                state.Resources.Add(new HostResource(args[i], args[i + 1], provider));
            }

            IPackageDownloader downloader = RadeDeployDownloader.Instance;
            downloader.Register(state);
            WaitAndPrint(state, "Deployed");
            // A second pass that looks for upgrades, after which the jobs are waited on again.
            downloader.Refresh(RefreshMode.DetectUpgrades, true, null);
            WaitAndPrint(state, "After upgrade detection");

            var dump = new XmlDocument();
            RadeDeployDownloader.Instance.DbDump((XmlElement)dump.AppendChild(dump.CreateElement("Example")), "");
            using (var writer = XmlWriter.Create(Console.Out, new XmlWriterSettings { Indent = true }))
            {
                dump.Save(writer);
            }
            Console.WriteLine();
            return 0;
        }

        private static void WaitAndPrint(HostState state, string title)
        {
            foreach (IResource r in state.Resources.Where(r => r.Progress != null && r.Progress.InProgress))
            {
                Console.WriteLine("{0}: {1} job", r.RID, r.Progress.Job);
            }
            // Polls every half second until no resource has a job in progress; a null Progress
            // counts as idle.
            while (state.Resources.Any(r => r.Progress != null && r.Progress.InProgress))
            {
                Thread.Sleep(500);
            }
            Console.WriteLine(title + ":");
            foreach (IResource r in state.Resources)
            {
                Console.WriteLine("  {0}: {1}{2}", r.RID, RadeDeployDownloader.Instance.GetPackageStatusForLaunch(r),
                    r.Progress != null && r.Progress.HasError ? ", error " + r.Progress.ErrorType : "");
                // The offline data is printed only when the lookup succeeds.
                if (RadeUtils.GetOfflineAppData(r.RID, out var profile, out var initialApp, out var friendlyName))
                {
                    Console.WriteLine("    profile {0}, initial app {1}, friendly name {2}", profile, initialApp, friendlyName);
                }
            }
        }
    }
}
