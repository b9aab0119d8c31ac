/*
 * Drives RadeProgress jobs directly, built against the shared downloader. The tests check how
 * percentages complete a job, how a percentage that stays unchanged past the stale delay becomes a
 * RadeInternal error, and how a job whose client handle is lost is judged. WithOneSecondStaleDelay
 * cuts the configured delay to one second for the given steps and restores it in finally, so the
 * 1.2 second sleeps cross it.
 */
namespace Lanrora.Streaming.Tests
{
    using System;
    using System.IO;
    using System.Text;
    using System.Threading;
    using Lanrora.Install.Env;
    using Lanrora.Model;
    using Lanrora.Streaming.Example;
    using Xunit;
    using static StreamingFixture;

    [Collection("Streaming")]
    public class RadeProgressTests
    {
        private static RadeProgress NewJob(HostResource app, JobType type)
        {
            // The job is built directly and its type is set in the initializer, without going
            // through registration.
            return new RadeProgress(app, RadeDeployDownloader.Instance) { Job = type };
        }

        private static void WithOneSecondStaleDelay(Action steps)
        {
            TimeSpan delay = Config.RadeStaleDelayBeforeError;
            try
            {
                Config.RadeStaleDelayBeforeError = TimeSpan.FromSeconds(1);
                steps();
            }
            finally
            {
                Config.RadeStaleDelayBeforeError = delay;
            }
        }

        [Fact]
        public void HundredPercentCompletesTheJobAndClearsTheChange()
        {
            HostResource app = NewApp();
            // The app starts as subscribing with an update available, so the test can see
            // completion replace those flags with subscribed, installed and enabled.
            app.SetFlag(SubscriptionState.SS_SUBSCRIBING | SubscriptionState.SS_UPDATE_AVAILABLE);
            RadeProgress job = NewJob(app, JobType.Download);
            // At 50 the job is in progress, and SoFar matches the percentage.
            job.Percentage = 50;
            Assert.True(job.InProgress);
            Assert.Equal(50, job.SoFar);

            job.Percentage = 100;
            Assert.True(job.Complete);
            Assert.False(job.InProgress);
            Assert.Equal(JobType.None, job.Job);
            Assert.True(Installer.GetRadeDeployComplete_ByReg(app.LocalRegistryKey));
            Assert.Equal(SubscriptionState.SS_SUBSCRIBED | SubscriptionState.SS_INSTALLED | SubscriptionState.SS_ENABLED, app.State);
        }

        [Fact]
        public void UnchangedPercentagePastTheStaleDelayIsAnInternalErrorUntilProgressResumes()
        {
            HostResource app = NewApp();
            RadeProgress job = NewJob(app, JobType.Download);
            WithOneSecondStaleDelay(() =>
            {
                // Two equal readings within the delay are not an error. A third one, taken after
                // 1.2 seconds, is past the one second delay.
                job.Percentage = 10;
                job.Percentage = 10;
                Assert.False(job.HasError);
                Thread.Sleep(1200);
                job.Percentage = 10;
            });
            // The error is expected in the job, in the registry as the text RadeInternal, and in
            // the event log.
            Assert.Equal(ProgressErrorType.RadeInternal, job.ErrorType);
            Assert.False(job.InProgress);
            Assert.Equal("RadeInternal", Installer.GetDownloadError_ByReg(app.LocalRegistryKey));
            Assert.True(Logged(string.Format(CommonResource.LogMsgRadeStale, app.FriendlyName, app.RID)));

            // A different percentage clears the error in both the job and the registry.
            job.Percentage = 20;
            Assert.Equal(ProgressErrorType.None, job.ErrorType);
            Assert.Null(Installer.GetDownloadError_ByReg(app.LocalRegistryKey));
        }

        [Fact]
        public void UpdateClaimingHundredPercentBelowItsTargetVersionGoesStale()
        {
            HostResource app = NewApp();
            DownloaderTests.Deploy(app);
            string rad = Path.Combine(Root, app.FriendlyName + ".rad");
            // Writes the provider's rad file for the app as UTF-16. DeployStart is expected to
            // return zero and fills the job's Handle.
            File.WriteAllText(rad, Provider.GetRadFile(app, false), Encoding.Unicode);
            RadeProgress job = NewJob(app, JobType.Update);
            // The deployed version stays at 1, the NewApp default, which is below this target of
            // 2.
            job.TargetVersion = 2;
            Assert.Equal(0u, RadePnaDLL.RadePNA_DeployStart(rad, out job.Handle, true));
            WithOneSecondStaleDelay(() =>
            {
                // Two quick refreshes keep the job in progress. The refresh after 1.2 seconds is
                // expected to turn it into RadeInternal.
                job.Refresh();
                job.Refresh();
                Assert.True(job.InProgress);
                Thread.Sleep(1200);
                job.Refresh();
            });
            Assert.Equal(ProgressErrorType.RadeInternal, job.ErrorType);
        }

        [Fact]
        public void DeployThatTheClientLostCountsAsDoneOnlyWhenThePackageIsThere()
        {
            HostResource absent = NewApp();
            HostResource present = NewApp();
            DownloaderTests.Deploy(present);
            RadeProgress lost = NewJob(absent, JobType.Download);
            // A handle of 1 is set by hand, with no deploy started for it. For an app that was
            // never deployed, the refresh is expected to give RadeInternal and log the vanish
            // message.
            lost.Handle = (IntPtr)1;
            lost.Refresh();
            Assert.Equal(ProgressErrorType.RadeInternal, lost.ErrorType);
            Assert.True(Logged(string.Format(CommonResource.LogMsgRadeVanish, absent.FriendlyName, absent.RID)));

            // For the deployed app, an Update job targeting 2 is also expected to fail, because
            // the package present is at version 1.
            lost = NewJob(present, JobType.Update);
            lost.Handle = (IntPtr)1;
            lost.TargetVersion = 2;
            lost.Refresh();
            Assert.Equal(ProgressErrorType.RadeInternal, lost.ErrorType);

            // A Download job for the same deployed app is treated as complete, with no error.
            lost = NewJob(present, JobType.Download);
            lost.Handle = (IntPtr)1;
            lost.Refresh();
            Assert.True(lost.Complete);
            Assert.False(lost.HasError);
        }
    }
}
