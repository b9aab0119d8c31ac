namespace Lanrora.Streaming.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using Lanrora.Install.Env;
    using Lanrora.Model;
    using Lanrora.Streaming.Example;
    using Microsoft.Win32;
    using Xunit;

    /// <summary>
    /// Points the library at the stand-in client with a cache, a package share and an event log of
    /// the test run's own, as the example host does, before the downloader is first used.
    /// </summary>
    public class StreamingFixture : IDisposable
    {
        public const string RidPrefix = "test@@";

        public static readonly string Root = Path.Combine(Path.GetTempPath(), "lanrora-tests-" + Guid.NewGuid().ToString("N"));

        public static readonly string StandInPath = Path.Combine(Path.GetDirectoryName(typeof(RadeDeployDownloader).Assembly.Location), "libradepna.so");

        public static readonly HostRadProvider Provider = new HostRadProvider();

        public StreamingFixture()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("RADEPNA_CACHE", Path.Combine(Root, "cache"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "eventlog"));
            Config.CitrixRadePnaDll = StandInPath;
            Assert.NotNull(RadeDeployDownloader.Instance);
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
            using (RegistryKey apps = Registry.CurrentUser.OpenSubKey(Installer.AppsKey, true))
            {
                foreach (string name in apps.GetSubKeyNames().Where(n => n.StartsWith(RidPrefix)))
                {
                    apps.DeleteSubKeyTree(name);
                }
            }
        }

        public static int LocalOS => (int)typeof(RadeUtils).GetField("LocalOSID", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>
        /// A profile of the given Targets, each an OSes element's content, a Languages value or
        /// null, and a Ver.
        /// </summary>
        public static string Profile(params (string oses, string languages, string ver)[] targets)
        {
            return "<Profile><Targets>" + string.Concat(targets.Select(t => "<Target><OSes>" + t.oses + "</OSes>"
                + (t.languages == null ? "" : "<Languages>" + t.languages + "</Languages>")
                + "<Ver>" + t.ver + "</Ver></Target>")) + "</Targets></Profile>";
        }

        public static string OS(int code, string servicePacks = "0xFFFFFFFF")
        {
            return "<OS><Enum>" + code + "</Enum><ServicePacks>" + servicePacks + "</ServicePacks></OS>";
        }

        public static string WriteProfile(string name, string text)
        {
            string folder = Path.Combine(Root, "share", name);
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name + ".profile");
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// An installed offline app whose package on the share has a data file and a profile of
        /// one Target for the local OS at the given version.
        /// </summary>
        public static HostResource NewApp(int version = 1)
        {
            string name = "App" + Guid.NewGuid().ToString("N");
            string profile = WriteProfile(name, Profile((OS(LocalOS), null, version.ToString())));
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(profile), "data.bin"), name);
            return new HostResource(RidPrefix + name, profile, Provider);
        }

        public static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        public static bool Logged(string text)
        {
            using (var log = new EventLog("Application"))
            {
                return log.Entries.Cast<EventLogEntry>().Any(e => e.Message.Contains(text));
            }
        }
    }

    [CollectionDefinition("Streaming")]
    public class StreamingCollection : ICollectionFixture<StreamingFixture>
    {
    }
}
