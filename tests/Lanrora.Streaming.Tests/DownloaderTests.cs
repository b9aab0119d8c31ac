/*
 * Runs the shared downloader end to end against the client library set by the collection fixture.
 * Each test registers apps through a HostState, lets the downloader deploy them in the background,
 * and polls until their status and job settle. Register hands the downloader a new HostState, and
 * WaitForDeploy polls through the fixture's WaitFor. Dump renders the downloader's database as XML
 * so a test can check whether an app's RID is still recorded. All tests share one downloader,
 * cache and registry, so each works with fresh apps from NewApp instead of resetting anything.
 */
namespace Lanrora.Streaming.Tests
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Threading;
    using System.Xml;
    using Lanrora.Install.Env;
    using Lanrora.Model;
    using Lanrora.Streaming.Example;
    using Xunit;
    using static StreamingFixture;

    /// <summary>
    /// The downloader's jobs, with the stand-in client, as the example host joins them.
    /// </summary>
    [Collection("Streaming")]
    public class DownloaderTests
    {
        /// <summary>
        /// Every test in the collection acts on this one static instance.
        /// </summary>
        private static RadeDeployDownloader Downloader => RadeDeployDownloader.Instance;

        /// <summary>
        /// The apps are added to the state before it is handed over, so the downloader gets the
        /// full list at registration. The state is returned so a test can add or remove resources
        /// on it later.
        /// </summary>
        private static HostState Register(params HostResource[] apps)
        {
            var state = new HostState();
            foreach (HostResource app in apps)
            {
                state.Resources.Add(app);
            }
            ((IPackageDownloader)Downloader).Register(state);
            return state;
        }

        /// <summary>
        /// Runs a DetectUpgrades refresh through the interface. The licence test passes false to
        /// take the background path.
        /// </summary>
        private static void Refresh(bool foreground = true)
        {
            ((IPackageDownloader)Downloader).Refresh(RefreshMode.DetectUpgrades, foreground, null);
        }

        /// <summary>
        /// Both conditions are polled together, at most 300 times 100 ms, so the test resumes only
        /// once the status is Available and the progress shows no job.
        /// </summary>
        private static void WaitForDeploy(IResource app)
        {
            WaitFor(() => Downloader.GetPackageStatusForLaunch(app) == PackageStatus.Available && app.Progress.Job == JobType.None);
        }

        /// <summary>
        /// Registers all apps at once, then waits on each in turn. It is internal so
        /// RadeProgressTests can start from a deployed app.
        /// </summary>
        internal static HostState Deploy(params HostResource[] apps)
        {
            HostState state = Register(apps);
            foreach (HostResource app in apps)
            {
                WaitForDeploy(app);
            }
            return state;
        }

        /// <summary>
        /// Serialises the downloader's database under a Dump root element and returns the XML text,
        /// which tests search for an RID.
        /// </summary>
        private static string Dump()
        {
            var document = new XmlDocument();
            Downloader.DbDump((XmlElement)document.AppendChild(document.CreateElement("Dump")), "");
            return document.OuterXml;
        }

        [Fact]
        public void ClientIsFoundByTheConfiguredPathOrLaunchFails()
        {
            // No app with this RID is ever registered, yet while the library is found its status
            // is expected to be Registered.
            string rid = RidPrefix + "NotDeployed";
            Assert.Equal(PackageStatus.Registered, Downloader.GetPackageStatusForLaunch(rid));
            try
            {
                // The path points into a folder that is never created under Root, and the
                // installed flag is cleared with it. With both set, the status is expected to be
                // Failed.
                Config.CitrixRadePnaDll = Path.Combine(Root, "missing", "libradepna.so");
                RadePnaDLL._IsInstalled = false;
                Assert.Equal(PackageStatus.Failed, Downloader.GetPackageStatusForLaunch(rid));
            }
            finally
            {
                // Puts back the fixture's library path for the later tests in the collection.
                Config.CitrixRadePnaDll = StandInPath;
            }
        }

        [Fact]
        public void PackageIsAvailableOnlineWhenItsProfileHasAVersion()
        {
            // Builds two profiles for the local OS, one at version 2 and one at version 0. The
            // version 0 profile is expected not to count as available.
            string profile = WriteProfile("Online", Profile((OS(LocalOS), null, "2")));
            string empty = WriteProfile("OnlineEmpty", Profile((OS(LocalOS), null, "0")));
            // The argument is Key=Value lines joined by CRLF, with PackageLocation naming the
            // profile file. The third check has no PackageLocation and expects false.
            Assert.True(Downloader.CheckPackageAvailableForOnlineLaunch("BrowserName=Online\r\nPackageLocation=" + profile + "\r\n"));
            Assert.False(Downloader.CheckPackageAvailableForOnlineLaunch("PackageLocation=" + empty));
            Assert.False(Downloader.CheckPackageAvailableForOnlineLaunch("BrowserName=Online"));
        }

        [Fact]
        public void RegisterDeploysAnOfflineAppWhosePackageIsAbsent()
        {
            HostResource app = NewApp();
            // Holds the highest percentage seen in property change events, so the test can check
            // that progress reached 100.
            double most = 0;
            HostState state = Register(app);
            ((INotifyPropertyChanged)app.Progress).PropertyChanged += (sender, e) => most = Math.Max(most, ((IProgressInfo)sender).Percentage);
            WaitForDeploy(app);

            Assert.Equal(100, most);
            // After the deploy, the state is exactly subscribed, installed and enabled, with no
            // other flag left.
            Assert.Equal(SubscriptionState.SS_SUBSCRIBED | SubscriptionState.SS_INSTALLED | SubscriptionState.SS_ENABLED, app.State);
            Assert.True(Installer.GetRadeDeployComplete_ByReg(app.LocalRegistryKey));
            Assert.Null(Installer.GetDownloadError_ByReg(app.LocalRegistryKey));
            // Once the only app is done, no jobs are counted on the global progress.
            Assert.Equal(0, Assert.IsType<OverallRadeProgress>(state.GlobalProgress).JobsInProgress);

            // The offline data, looked up by RID, must point to a copy of the profile with the
            // same file name and contents. The friendly name serves as both the initial app and
            // the display name.
            Assert.True(RadeUtils.GetOfflineAppData(app.RID, out string profile, out string initialApp, out string friendlyName));
            Assert.Equal(File.ReadAllText(app.ProfilePath), File.ReadAllText(profile));
            Assert.Equal(Path.GetFileName(app.ProfilePath), Path.GetFileName(profile));
            Assert.Equal(app.FriendlyName, initialApp);
            Assert.Equal(app.FriendlyName, friendlyName);
        }

        [Fact]
        public void AppAddedLaterIsDeployedRemovedOneLosesItsJobUnsubscribingOneGoesIdle()
        {
            HostResource first = NewApp();
            HostState state = Deploy(first);
            HostResource added = NewApp();
            // Adding to the collection after Register is expected to start a deploy for the new
            // app.
            state.Resources.Add(added);
            WaitForDeploy(added);

            // The Dump checks run straight after Remove, with no wait in between.
            state.Resources.Remove(first);
            Assert.DoesNotContain(first.RID, Dump());
            Assert.Contains(added.RID, Dump());

            HostResource leaving = NewApp();
            state.Resources.Add(leaving);
            // Setting SS_UNSUBSCRIBING right after the add leaves the app with no job.
            leaving.SetFlag(SubscriptionState.SS_UNSUBSCRIBING);
            Assert.Equal(JobType.None, leaving.Progress.Job);
            // Polls until the RID reports InProgress, then waits 2.5 seconds and expects the same
            // status. The status taken through the resource itself is Registered.
            WaitFor(() => Downloader.GetPackageStatusForLaunch(leaving.RID) == PackageStatus.InProgress);
            Thread.Sleep(2500);
            Assert.Equal(PackageStatus.InProgress, Downloader.GetPackageStatusForLaunch(leaving.RID));
            Assert.Equal(PackageStatus.Registered, Downloader.GetPackageStatusForLaunch(leaving));
        }

        [Fact]
        public void DetectUpgradesUpgradesToTheSharesNewerVersion()
        {
            // Starts at version 1. Writing version 2 into the profile makes the next refresh start
            // an Upgrade job, which is checked as soon as Refresh returns.
            HostResource app = NewApp(1);
            Deploy(app);
            File.WriteAllText(app.ProfilePath, Profile((OS(LocalOS), null, "2")));
            Refresh();
            Assert.Equal(JobType.Upgrade, app.Progress.Job);
            WaitForDeploy(app);
            // The job's target and the recorded local version both become 2, and no update is
            // flagged afterwards.
            Assert.Equal(2, ((RadeProgress)app.Progress).TargetVersion);
            Assert.Equal(2, RadeUtils.GetLocalVersion(app));
            Assert.False(app.State.UpdateAvailable());

            // With SS_UPDATE_FORCED set but the local version already matching the share, a
            // refresh is expected to neither flag an update nor start a job.
            app.SetFlag(SubscriptionState.SS_UPDATE_FORCED);
            Refresh();
            Assert.False(app.State.UpdateAvailable());
            Assert.Equal(JobType.None, app.Progress.Job);
        }

        [Fact]
        public void DueLicenceIsRenewedAndTheRefusalLogged()
        {
            HostResource app = NewApp();
            Deploy(app);
            // Saves the low-water mark in days so it can be restored. After raising it to 31, the
            // background refresh is expected to try a renewal and log the refusal.
            int mark = Config.StreamingLicenseInteractiveRefreshLwmDays;
            try
            {
                Config.StreamingLicenseInteractiveRefreshLwmDays = 31;
                Refresh(false);
                // The message is formatted with the friendly name and RID, and the event log is
                // polled until it appears.
                WaitFor(() => Logged(string.Format(CommonResource.LogMsgLicenseRenewFailure, app.FriendlyName, app.RID)));
            }
            finally
            {
                Config.StreamingLicenseInteractiveRefreshLwmDays = mark;
            }
        }

        [Fact]
        public void RefreshRemovesThePackageOfAnAppNoLongerSubscribed()
        {
            HostResource kept = NewApp();
            HostResource dropped = NewApp();
            Deploy(kept, dropped);
            // Only the subscribed flag is cleared. The refresh is expected to remove that app's
            // package, so its RID drops back to Registered while the other app stays Available.
            dropped.ClearFlag(SubscriptionState.SS_SUBSCRIBED);
            Refresh();
            Assert.Equal(PackageStatus.Registered, Downloader.GetPackageStatusForLaunch(dropped.RID));
            Assert.Equal(PackageStatus.Available, Downloader.GetPackageStatusForLaunch(kept.RID));
        }

        [Fact]
        public void FailedDeployIsKeptLoadedAgainByTheNextRegisterAndRetried()
        {
            HostResource app = NewApp();
            // Keeps the profile text before deleting the file, so it can be written back for the
            // retry.
            string profile = File.ReadAllText(app.ProfilePath);
            File.Delete(app.ProfilePath);
            Register(app);
            WaitFor(() => app.Progress.HasError);
            Assert.Equal(ProgressErrorType.FailedToDeploy, app.Progress.ErrorType);
            Assert.True(Logged(string.Format(CommonResource.LogMsgStreamingAppDeployFailure, app.FriendlyName, app.RID, 2)));

            // A new resource with the same RID and profile path. Registering it is expected to
            // bring back the failed state at once, with no wait.
            var again = new HostResource(app.RID, app.ProfilePath, Provider);
            Register(again);
            Assert.Equal(ProgressErrorType.FailedToDeploy, again.Progress.ErrorType);
            Assert.Equal(PackageStatus.Failed, Downloader.GetPackageStatusForLaunch(again));

            // With the profile restored, Retry on the new resource's progress is expected to
            // deploy normally.
            File.WriteAllText(app.ProfilePath, profile);
            again.Progress.Retry();
            WaitForDeploy(again);
        }

        [Fact]
        public void PackageWithNoTargetIsNoBestFitAndCancellingMakesTheAppNonOffline()
        {
            HostResource app = NewApp();
            // An empty Targets list leaves nothing to pick for the local OS, which is expected to
            // give NoBestFitPackage.
            File.WriteAllText(app.ProfilePath, "<Profile><Targets/></Profile>");
            Register(app);
            WaitFor(() => app.Progress.HasError);
            Assert.Equal(ProgressErrorType.NoBestFitPackage, app.Progress.ErrorType);

            // Cancelling the error is expected to turn off offline use, clear the registry flag,
            // and drop the RID from the database. The status then becomes None rather than
            // Registered.
            app.Progress.CancelAllErrors();
            Assert.False(app.SupportsOfflineUse);
            Assert.False(Installer.GetRadeDeployApp_ByReg(app.LocalRegistryKey));
            Assert.DoesNotContain(app.RID, Dump());
            Assert.Equal(PackageStatus.None, Downloader.GetPackageStatusForLaunch(app));
        }

        [Fact]
        public void UninstallRemovesTheCachedPackageOfAnOfflineApp()
        {
            HostResource app = NewApp();
            Deploy(app);
            // The static cleanup takes the registry key and RID directly. Afterwards the RID
            // reports Registered, as an undeployed one does.
            RadeDeployDownloader.RadeCleanupOnUninstall(app.LocalRegistryKey, app.RID);
            Assert.Equal(PackageStatus.Registered, Downloader.GetPackageStatusForLaunch(app.RID));
        }
    }
}
