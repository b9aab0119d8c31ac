/*
 * Checks how RadeUtils.GetVersion takes a version from a profile's Targets, how it treats
 * unreadable input, how it caches results, and how it reads a profile over HTTP. The constructor
 * sets the en-US culture and Dispose puts back the previous one, so every test runs under the same
 * culture whatever the machine uses.
 */
namespace Lanrora.Streaming.Tests
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Xunit;
    using static StreamingFixture;

    [Collection("Streaming")]
    public class ProfileVersionTests : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so this captures the thread's
        /// culture before it is switched.
        /// </summary>
        private readonly CultureInfo culture = Thread.CurrentThread.CurrentCulture;

        public ProfileVersionTests()
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
        }

        public void Dispose()
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }

        /// <summary>
        /// Writes each text under a fresh unique name, so no earlier result for the same path can
        /// be reused.
        /// </summary>
        private static int Version(string text)
        {
            return RadeUtils.GetVersion(WriteProfile("Profile" + Guid.NewGuid().ToString("N"), text), false);
        }

        [Fact]
        public void FirstTargetThatMatchesTheOsAndLanguageGivesTheVersion()
        {
            // The expected 5 comes from the fourth Target. The three before it must be rejected,
            // and the fifth, at version 6, is never reached.
            Assert.Equal(5, Version(Profile(
                (OS(LocalOS + 1), null, "1"),
                (OS(LocalOS, "zz") + OS(LocalOS + 1), null, "2"),
                (OS(LocalOS), "809,c09", "3"),
                (OS(LocalOS, "0x4"), "9", "5"),
                (OS(LocalOS), null, "6"))));
            Assert.Equal(7, Version(Profile((OS(LocalOS, "4"), "809,409", "7"))));
            // Gives -1 when no Target matches.
            Assert.Equal(-1, Version(Profile((OS(LocalOS + 1), null, "1"), (OS(LocalOS), "809", "2"))));
        }

        [Fact]
        public void TargetThatCantBeReadMatchesNothing()
        {
            // A Target with no OSes element, or with a Ver that is not a number, matches nothing
            // and gives -1.
            Assert.Equal(-1, Version("<Profile><Targets><Target><Ver>1</Ver></Target></Targets></Profile>"));
            Assert.Equal(-1, Version(Profile((OS(LocalOS), null, "one"))));
        }

        [Fact]
        public void UnreadableProfileIsMinusOneAndStaysSoInTheCacheUntilCleared()
        {
            // A null path gives 0, not -1.
            Assert.Equal(0, RadeUtils.GetVersion(null, true));
            string path = WriteProfile("Cached", "<Profile>");
            Assert.Equal(-1, RadeUtils.GetVersion(path, true));
            // The unreadable result stays cached. Even after the file holds a valid version 4, the
            // result is -1 until ClearVersionCache runs.
            File.WriteAllText(path, Profile((OS(LocalOS), null, "4")));
            Assert.Equal(-1, RadeUtils.GetVersion(path, true));
            RadeUtils.ClearVersionCache();
            Assert.Equal(4, RadeUtils.GetVersion(path, true));
        }

        [Fact]
        public async Task ProfileIsReadOverHttp()
        {
            // Binding to port 0 lets the system pick a free port. The listener is stopped so
            // HttpListener can take that port.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                string agent = null;
                Task serve = Task.Run(() =>
                {
                    // Serves exactly two requests, one for each GetVersion call below. Every reply
                    // has a valid body, and only the status, 404 for any path but /App.profile,
                    // sets them apart.
                    for (int i = 0; i < 2; i++)
                    {
                        HttpListenerContext context = listener.GetContext();
                        agent = context.Request.UserAgent;
                        byte[] body = Encoding.UTF8.GetBytes(Profile((OS(LocalOS), null, "8")));
                        context.Response.StatusCode = context.Request.Url.AbsolutePath == "/App.profile" ? 200 : 404;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });
                Assert.Equal(8, RadeUtils.GetVersion(prefix + "App.profile", false));
                Assert.StartsWith("Lanrora.Streaming/", agent);
                // The 404 reply is expected to give -1 even though its body holds a valid profile.
                Assert.Equal(-1, RadeUtils.GetVersion(prefix + "Missing.profile", false));
                await serve;
            }
        }
    }
}
