/*
 * Covers two helpers. NetworkShare.Connect is expected to remember a failed login, so later
 * background calls fail until ClearAuthFailure runs. BackgroundJobList's low-priority queue
 * replaces and moves the pending job when a key is added again.
 */
namespace Lanrora.Streaming.Tests
{
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using Lanrora.Install;
    using Lanrora.Install.Env;
    using Xunit;
    using static StreamingFixture;

    [Collection("Streaming")]
    public class SupportTests
    {
        [Fact]
        public void FailedShareLoginStopsBackgroundTriesUntilCleared()
        {
            // A profile under Root gives a path that can be reached. The first Connect targets a
            // folder that is never created.
            string reachable = WriteProfile("Share", "<Profile/>");
            try
            {
                // After a failed call with true as the second argument, the reachable path fails
                // with both later flags false. It succeeds when either of those flags is true.
                Assert.False(NetworkShare.Connect(Path.Combine(Root, "offline", "App", "App.profile"), true, false));
                Assert.False(NetworkShare.Connect(reachable, false, false));
                Assert.True(NetworkShare.Connect(reachable, false, true));
                Assert.True(NetworkShare.Connect(reachable, true, false));
            }
            finally
            {
                // Clearing in finally stops the failure from affecting other tests. After that,
                // the plain call succeeds.
                NetworkShare.ClearAuthFailure();
            }
            Assert.True(NetworkShare.Connect(reachable, false, false));
        }

        [Fact]
        public void LowPriorityQueueRunsEachKeyOnceInOrder()
        {
            var queue = new BackgroundJobList("TestQueue");
            var gate = new ManualResetEventSlim();
            var done = new CountdownEvent(2);
            var ran = new List<string>();
            // The gate job blocks the queue's worker until Set, so the next three jobs are all
            // queued before any of them runs.
            queue.AddToLowPriorityQueueOrReorder("gate", () => gate.Wait());
            queue.AddToLowPriorityQueueOrReorder("a", () => { ran.Add("a1"); done.Signal(); });
            queue.AddToLowPriorityQueueOrReorder("b", () => { ran.Add("b"); done.Signal(); });
            // Adding a again replaces its waiting job and moves it behind b, so a1 never runs and
            // the order is b then a2.
            queue.AddToLowPriorityQueueOrReorder("a", () => { ran.Add("a2"); done.Signal(); });
            gate.Set();
            // Expects two signals, one from b and one from a2, within ten seconds.
            Assert.True(done.Wait(10000));
            Assert.Equal(new[] { "b", "a2" }, ran);
        }
    }
}
