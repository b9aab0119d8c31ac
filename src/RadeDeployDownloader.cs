/*
 * Tracks resources that are deployed offline through RADE: it starts their initial deployments and
 * upgrades, renews their licenses and reports their progress. Register hooks collection and
 * property events so that every resource state change reaches OnResourceStatusChange. That method
 * keeps one RadeProgress job per tracked resource in a shared locked list and queues DeployApp on
 * a background job list when an app is ready to update. DeployApp writes a patched RAD file to a
 * temp file, connects to the package share and calls the native deploy start with retries. A
 * worker thread, started once RADE is found installed, refreshes every job while _hasWork is set
 * and otherwise blocks on a monitor until KickMonitorThread pulses it. Refresh compares local and
 * network package versions to set or clear the update flags and queues license renewals.
 */
namespace Lanrora.Streaming
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Xml;

    using Lanrora.Install;
    using Lanrora.Install.Env;
    using Lanrora.Model;
    using Lanrora.Logger;

    using LogTrace = Lanrora.Logger.Tracer;

    /// <summary>
    /// Package downloader for offline RADE apps; one instance owns the job list, the worker thread
    /// and the license queue that the methods below share.
    /// </summary>
    public class RadeDeployDownloader : IPackageDownloader
    {
        /// <summary>
        /// Created on the first read of Instance; the constructor is public too, so other instances
        /// can exist alongside it.
        /// </summary>
        private static RadeDeployDownloader _instance;
        /// <summary>
        /// Monitor object used only for the worker's Monitor.Wait in DoWork and the
        /// Monitor.PulseAll in KickMonitorThread.
        /// </summary>
        private readonly object lockObject = new object();
        /// <summary>
        /// One RadeProgress per tracked resource, added by AddJob and removed on collection removal
        /// or ForceAppToNonRade; every access locks the list itself, and loops run over a copy
        /// taken under that lock.
        /// </summary>
        private readonly IList<RadeProgress> _subscribedOfflineRadeApps = new List<RadeProgress>();
        /// <summary>
        /// Only ever goes from false to true, so the worker thread below starts at most once per
        /// instance.
        /// </summary>
        private bool _radeIsInstalled;
        /// <summary>
        /// Set at the end of the first Refresh that gets past the install and config checks; after
        /// that, AppEnum refreshes skip the license and version checks.
        /// </summary>
        private bool triedToRefreshAtLeastOnce;

        /// <summary>
        /// Null until Register runs; IsMainWindowOpen and UpdateJobs both allow for that.
        /// </summary>
        private IGlobalState _state;

        /// <summary>
        /// Separate job list for license renewals, keyed by RID so that each resource has at most
        /// one entry.
        /// </summary>
        private readonly BackgroundJobList licQueue = new BackgroundJobList("CtxsLicQ");

        /// <summary>
        /// Set whenever a job may need polling; UpdateJobs clears it and sets it again if any job
        /// is still in progress or the pass throws, and DoWork sleeps on the monitor only while it
        /// is false.
        /// </summary>
        private bool _hasWork;

        /// <summary>
        /// Inclusive range of RadePNA_DeployStart return codes that CallPNADeploy treats as
        /// permanent: no further retries, and the error is reported as NoBestFitPackage.
        /// </summary>
        private const uint MINPERMANENTERROR = 0x0E000191;
        private const uint MAXPERMANENTERROR = 0x0E000196;

        /// <summary>
        /// Lazily creates the shared instance; creating it also runs the install check and may
        /// start the worker thread.
        /// </summary>
        public static RadeDeployDownloader Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new RadeDeployDownloader();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Asks RadePnaDLL.IsInstalled again on every read until it reports true, then caches true
        /// for good.
        /// </summary>
        private bool RadeIsInstalled
        {
            get
            {
                if (!_radeIsInstalled)
                {
                    _radeIsInstalled = RadePnaDLL.IsInstalled;
                    // The worker starts only when RADE is present and offline apps are not being
                    // treated as online; if that setting is on, the flag is still cached but no
                    // thread is started.
                    if (_radeIsInstalled && !Config.TreatOfflineAppsAsOnline)
                    {
                        // background thread for work
                        var workThread = new Thread(DoWork_ThreadStartWrapper)
                        {
                            Name = "RadeWk",
                            IsBackground = true
                        };
                        // A background thread, so it does not keep the process alive; it runs
                        // DoWork forever.
                        workThread.Start();
                    }
                }

                return _radeIsInstalled;
            }
        }

        // -------------- Diagnostic Support Functions
            public void DbDump(XmlElement parent, string options)
            {

                // Writes a RadeDownloader element with the hasWork flag and a JobList child
                // holding one entry per job; failures are recorded as an Exception child rather
                // than thrown.
                XmlElement myParent = Utils.AppendChild(parent, "RadeDownloader");
                try
                {
                    myParent.SetAttribute("hasWork", _hasWork.ToString());

                    // dump registered apps with status
                    lock (_subscribedOfflineRadeApps)
                    {
                        // myParent now points at JobList, so an exception raised in the loop is
                        // appended under JobList rather than under RadeDownloader.
                        myParent = Utils.AppendChild(myParent, "JobList");

                        foreach (RadeProgress job in _subscribedOfflineRadeApps)
                        {
                            job.DbDumpChild(myParent, options);
                        }
                    }
                }
                catch (Exception x)
                {
                    var exXml = Utils.AppendChild(myParent, "Exception");
                    exXml.InnerText = x.Message;
                }
            }

        /// <summary>
        /// Reading the property only for its side effect: it caches the install state and may start
        /// the worker thread.
        /// </summary>
        public RadeDeployDownloader()
        {
            _ = RadeIsInstalled; // check that RADE is installed
        }

        /// <summary>
        /// Only offline RADE apps get a status; all others return None. The RID-level status is
        /// then corrected by the resource's own progress: InProgress with no active progress
        /// becomes Registered, and Registered with an error becomes Failed. Both corrections can
        /// apply in turn, so InProgress with no active progress and an error set ends as Failed.
        /// </summary>
        public PackageStatus GetPackageStatusForLaunch(IResource resource)
        {
            PackageStatus status = PackageStatus.None;
            if (RadeUtils.IsOfflineRadeApp(resource))
            {
                status = GetPackageStatusForLaunch(resource.RID);
                if (status == PackageStatus.InProgress && !resource.Progress.InProgress)
                {
                    status = PackageStatus.Registered;
                }
                if (status == PackageStatus.Registered && resource.Progress.ErrorType != ProgressErrorType.None)
                {
                    status = PackageStatus.Failed;
                }
            }


            return status;
        }

        /// <summary>
        /// Looks up the RID in RADE's offline app data: 100 percent gives Available, any lower
        /// value gives InProgress, and a missing entry or null data gives Registered. Failed means
        /// RADE is not installed; this checks the DLL directly rather than the cached flag.
        /// </summary>
        public PackageStatus GetPackageStatusForLaunch(string RID)
        {
            if (RadePnaDLL.IsInstalled)
            {
                ustring sRadeID = new ustring(RID);

                var apps = RadeUtils.GetOfflineAppData();
                if (apps != null)
                {
                    if (apps.ContainsKey(sRadeID))
                    {
                        if (apps[sRadeID].Percentage == 100)
                        {
                            return PackageStatus.Available;
                        }
                        else
                        {
                            return PackageStatus.InProgress;
                        }
                    }
                    else
                    {
                        return PackageStatus.Registered;
                    }
                }
                else
                {
                    return PackageStatus.Registered;
                }
            }
            else
            {
                return PackageStatus.Failed;
            }
        }

        /// <summary>
        /// Clears any recorded share authentication failure, then returns whether the package share
        /// named by the first PackageLocation= line has a version above zero; content with no such
        /// line returns false.
        /// </summary>
        public bool CheckPackageAvailableForOnlineLaunch(string radeFileContent)
        {
            ClearNetworkLoginFailure();

            string line;
            StringReader r = new StringReader(radeFileContent);
            while ((line = r.ReadLine()) != null)
            {
                if (line.StartsWith("PackageLocation="))
                {
                    string packageShare = line.Substring("PackageLocation=".Length);
                    // Only the first PackageLocation line is used; any later ones are never read.
                    return RadeUtils.GetVersion(packageShare, true) > 0;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks the tracked jobs and, for locally installed apps, queues license renewals and sets
        /// or clears update flags from the version comparison; then removes unreferenced packages.
        /// Does nothing if RADE is missing or offline apps are treated as online.
        /// </summary>
        void IPackageDownloader.Refresh(RefreshMode mode, bool foreground, IList<IProvider> providersToRefresh)
        {
            using (LogTrace.Rade.Block("Refresh mode={0} fg={1}", mode, foreground))
            {
                if (!RadeIsInstalled)
                {
                    // RADE not installed.
                    LogTrace.Rade.Trace ("Not installed");
                }
                else if (Config.TreatOfflineAppsAsOnline)
                {
                    LogTrace.Rade.Trace("Offline Rade disabled - abort");
                }
                else
                {
                    if (foreground)
                    {
                        // Only a foreground refresh clears the share login failure; background
                        // refreshes leave it in place.
                        ClearNetworkLoginFailure();
                    }

                    // this could be updated by separate threads so for thread safety we make a copy
                    IList<RadeProgress> subscribedRadeApps;
                    lock (_subscribedOfflineRadeApps)
                    {
                        // Copied under the lock so that AddJob or collection changes on other
                        // threads cannot alter the list during the loop.
                        subscribedRadeApps = new List<RadeProgress>(_subscribedOfflineRadeApps);
                    }

                    if (subscribedRadeApps.Count > 0)
                    {
                        Dictionary<ustring, RadeUtils.OfflineAppData> localOfflineAppsData = RadeUtils.GetOfflineAppData();
                        // Drops cached package versions so that the GetNetworkVersion calls below
                        // read the share again.
                        RadeUtils.ClearVersionCache();

                        // With no local data, no app is checked and cleanup is skipped, yet
                        // triedToRefreshAtLeastOnce is still set below.
                        if (localOfflineAppsData != null)
                        {
                            foreach (RadeProgress p in subscribedRadeApps)
                            {
                                using (LogTrace.Rade.Block("Refresh {0}", p))
                                {

                                    // if we are refreshing one server: skip other apps
                                    if (providersToRefresh != null && !providersToRefresh.Contains(p.Resource.Provider))
                                    {
                                        LogTrace.Rade.Trace("Skip refresh as provider not on list");
                                        continue;
                                    }

                                    // only update the not in progress apps (not doing a job/just register and in error state)
                                    if (p.InProgress || p.ErrorType != ProgressErrorType.None)
                                    {
                                        LogTrace.Rade.Trace("in progress/error -> ignore");
                                        continue;
                                    }

                                    // only updated local packages that are downloaded/registered
                                    if (p.Resource.State.LocallyInstalledAndEnabled())
                                    {
                                        // License checks run on every DetectUpgrades refresh, and
                                        // on an AppEnum refresh only before the first refresh has
                                        // completed.
                                        if (mode == RefreshMode.DetectUpgrades
                                            || (mode == RefreshMode.AppEnum && !triedToRefreshAtLeastOnce))
                                        {
                                            RefreshLicenseIfNecessary(p.Resource, foreground);
                                        }

                                        // The same test inverted: any other mode, or AppEnum after
                                        // the first refresh, stops after the license step and
                                        // skips the version comparison. For example, a second
                                        // AppEnum refresh does neither.
                                        if (mode != RefreshMode.DetectUpgrades
                                            && (mode != RefreshMode.AppEnum || triedToRefreshAtLeastOnce))
                                        {
                                            continue;
                                        }

                                        // Local and network versions are compared next; a local
                                        // value of -1 is taken as unknown and never produces an
                                        // update flag.
                                        int currentLocalPackageVersion
                                            = RadeUtils.GetLocalVersion(p.Resource, localOfflineAppsData, true);

                                        int currentNetworkPackageVersion = RadeUtils.GetNetworkVersion(p.Resource.RID, foreground);

                                        // Example: local 3 and network 4 sets the flag; local 4
                                        // and network 4, or local -1 and network 4, clears both
                                        // update flags.
                                        if (currentNetworkPackageVersion > currentLocalPackageVersion
                                            && currentLocalPackageVersion != -1)
                                        {
                                            LogTrace.Rade.Trace(
                                                "Mark as update available l={0} r={1}",
                                                currentLocalPackageVersion,
                                                currentNetworkPackageVersion);
                                            p.Resource.SetFlag(SubscriptionState.SS_UPDATE_AVAILABLE);
                                        }
                                        else
                                        {
                                            LogTrace.Rade.Trace("no update available");
                                            // Turn off update available
                                            p.Resource.ClearFlag(SubscriptionState.SS_UPDATE_AVAILABLE
                                                                 | SubscriptionState.SS_UPDATE_FORCED);
                                        }
                                    }
                                    else  if (p.Resource.State.UpdateAvailable())
                                    {
                                        // The app is not installed locally, so any update flags
                                        // left over from an earlier state are cleared.
                                        p.Resource.ClearFlag(SubscriptionState.SS_UPDATE_AVAILABLE
                                                                | SubscriptionState.SS_UPDATE_FORCED);
                                    }
                                    else
                                    {
                                        LogTrace.Rade.Trace("not subscribed -> ignore");
                                    }
                                }
                            }

                            // Runs once per refresh after the loop, with every resource in the
                            // state and RADE's local data.
                            RadeUtils.CleanupUnreferencedPackages(_state.Resources, localOfflineAppsData);
                        }
                    }

                    // Set only when the install and config checks passed, even if no job was
                    // examined.
                    triedToRefreshAtLeastOnce = true;
                }
            }
        }

        /// <summary>
        /// Reacts to one resource's state: ready-to-update offline apps get an Initial or Upgrade
        /// deployment, unsubscribing apps have their job type reset, and installed offline apps get
        /// an idle job plus status checks. Does nothing when package download is disabled by
        /// config.
        /// </summary>
        private void OnResourceStatusChange(IResource r)
        {
            if (Config.DontDownloadOrUpdatePackages)
            {
                return;
            }

            IProgressInfo progress = r.Progress;
            RadeProgress job = progress as RadeProgress;
            // Resources whose progress comes from another kind of downloader are left alone;
            // NullProgressInfo and DummyProgressInfo count as having no job.
            if (job == null &&
                progress != null &&
                (!(progress is NullProgressInfo)) &&
                (!(progress is DummyProgressInfo)))
            {
                LogTrace.Rade.Trace(TraceKind.Debug, "Non rade progress - ignore");
                return;
            }

            // Resources the server has marked Stale are not deployed even when their state is
            // ready to update.
            if (r.State.ReadyToUpdate()
                && RadeUtils.IsOfflineRadeApp(r)
                && r.ServerState != ServerSubscriptionState.Stale)
            {
                ClearNetworkLoginFailure();
                // The registry deploy-complete flag picks the job type: set means an Upgrade,
                // unset means an Initial deployment.
                var deployComplete = Installer.GetRadeDeployComplete_ByReg(r.LocalRegistryKey);
                if (deployComplete)
                {
                    if (job == null)
                    {
                        // A new job is added and its deployment queued; a job that already has
                        // this type is not restarted, so repeated State notifications do not queue
                        // duplicate deployments.
                        r.Progress = AddJob(r, JobType.Upgrade, IsMainWindowOpen());
                        _hasWork = true;
                    }
                    else if (job.Job != JobType.Upgrade)
                    {
                        BeginDeployApp(job, JobType.Upgrade, IsMainWindowOpen());
                        _hasWork = true;
                    }
                }
                else
                {
                    if (job == null)
                    {
                        r.Progress = AddJob(r, JobType.Initial, IsMainWindowOpen());
                        _hasWork = true;
                    }
                    else if (job.Job != JobType.Initial)
                    {
                        BeginDeployApp(job, JobType.Initial, IsMainWindowOpen());
                        _hasWork = true;
                    }
                }
            }
            else if (r.State.IsUnSubscribing())
            {
                // The job stays in the list; only its type is reset. It is removed when the
                // resource leaves the collection.
                if (job != null)
                {
                    job.Job = JobType.None;
                }
            }
            else if (r.State.LocallyInstalledAndEnabled() && RadeUtils.IsOfflineRadeApp(r))
            {
                // An installed app with no job gets an idle one so that UpdateJobs tracks it, and
                // then picks up any error already recorded in the registry.
                if (job == null)
                {
                    job = AddJob(r, JobType.None, IsMainWindowOpen());
                    r.Progress = job;

                    job.LoadErrorFromRegistry();

                    // app has gone to error state (outside our control)
                    if (job.ErrorType != ProgressErrorType.None)
                    {
                        // An app found in error gets an Initial type, so a later RetryJob
                        // redeploys it from scratch. The new type clears the error, so it is set
                        // back.
                        var error = job.ErrorType;
                        job.Job = JobType.Initial;
                        job.ErrorType = error;
                    }

                    _hasWork = true;
                }

                // Checks RADE's view of the app even when the job already existed.
                PackageStatus pkgStatus = GetPackageStatusForLaunch(r);
                switch (pkgStatus)
                {
                    case PackageStatus.None:
                        // Leave state as is (server/user driven state at this point) - we don't have sufficient info to (or need to) decide what to do here
                        // Typically means there is no cached RID details locally and the app is not deployed locally
                        break;
                    case PackageStatus.Failed:
                        // Failed here means RADE is not installed; an existing error is kept,
                        // otherwise FailedToDeploy is set.
                        if (r.Progress is RadeProgress)
                        {
                            RadeProgress rp = (RadeProgress)r.Progress;
                            if (rp.ErrorType == ProgressErrorType.None)
                                rp.ErrorType = ProgressErrorType.FailedToDeploy;
                        }
                        break;
                    case PackageStatus.Registered:
                        // Registered here means RADE has no offline data entry for the RID, so the
                        // app is flagged as having an update.
                        r.SetFlag(SubscriptionState.SS_UPDATE_AVAILABLE);
                        break;
                    default:
                        break;
                }
            }

            // _hasWork can also be left set by earlier calls, so the worker is woken whenever any
            // work is outstanding.
            if (_hasWork)
            {
                KickMonitorThread();
            }
        }

        // Whether UI prompts are allowed
        private bool IsMainWindowOpen()
        {
            // Before Register there is no state, so no UI prompts are allowed.
            if (_state == null)
            {
                return false;
            }

            return _state.AllowUIPrompts;
        }

        /// <summary>
        /// Sets the flag before pulsing, so the worker either sees it before deciding to wait or is
        /// already waiting and is woken by the pulse; PulseAll must be called while holding the
        /// lock.
        /// </summary>
        private void KickMonitorThread()
        {
            _hasWork = true;
            lock (lockObject)
            {
                Monitor.PulseAll(lockObject);
            }
        }

        internal void ClearNetworkLoginFailure()
        {
            NetworkShare.ClearAuthFailure();
        }

        /// <summary>
        /// Reads RADE's offline status, and if the RID has an entry whose days left are below its
        /// license period or below the configured low-water mark, queues a renewal. Any failure to
        /// read the status ends the method without renewing.
        /// </summary>
        private void RefreshLicenseIfNecessary(IResource resource, bool foreground)
        {
            using (LogTrace.Rade.Block("License Refresh {0}", resource))
            {
                Dictionary<ustring, RadeUtils.OfflineAppData> offlineStatus;
                try
                {
                    offlineStatus = RadeUtils.GetOfflineStatus();
                }
                catch
                {
                    return;
                }

                string rid = resource.RID;

                if (offlineStatus.TryGetValue(new ustring(rid), out var data))
                {
                    // Example: with a low-water mark of 5, 3 days left forces a renewal that is
                    // allowed to prompt even during a background refresh; with a period of 30, 29
                    // days left queues an ordinary renewal and 30 days left queues none.
                    bool force = data.LicenseDaysLeft < Config.StreamingLicenseInteractiveRefreshLwmDays;

                    if (data.LicenseDaysLeft < data.LicensePeriod || force)
                    {
                        LogTrace.Rade.Trace("Renew license for {0}. period={1} daysleft={2}", rid, data.LicensePeriod, data.LicenseDaysLeft);

                        licQueue.AddToLowPriorityQueueOrReorder(
                            rid,
                            delegate
                            {
                                // Always foreground renew below the low-water mark
                                RenewOfflineLicense(resource, foreground || force);
                            });
                    }
                }
            }
        }

        /// <summary>
        /// Stores the state and, unless offline apps are treated as online, subscribes to
        /// collection changes and to property changes, then runs each existing resource through
        /// OnResourceStatusChange so that jobs exist for apps already present.
        /// </summary>
        void IPackageDownloader.Register(IGlobalState state)
        {
            _state = state;

            if (Config.TreatOfflineAppsAsOnline)
            {
                LogTrace.Rade.Trace("Offline Rade disabled - abort");
            }
            else
            {

                _state.Resources.CollectionChanged += Resources_CollectionChanged;

                // A collection that reports member property changes needs one subscription;
                // otherwise each resource is subscribed on its own, and
                // Resources_CollectionChanged keeps those subscriptions in step.
                if (_state.Resources is IMemberPropertyCollectionChanged)
                {
                    ((IMemberPropertyCollectionChanged)_state.Resources).MonitorMemberPropertyChanges = true;
                    ((IMemberPropertyCollectionChanged)_state.Resources).MemberPropertyChanged += Resource_PropertyChanged;
                }
                else
                {
                    foreach (IResource resource in _state.Resources)
                    {
                        resource.PropertyChanged += Resource_PropertyChanged;
                    }
                }

                foreach (IResource r in _state.Resources)
                {
                    OnResourceStatusChange(r);
                }
            }
        }

        /// <summary>
        /// Only State changes, or an empty property name meaning that all properties changed,
        /// trigger a status re-evaluation.
        /// </summary>
        private void Resource_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is IResource &&
                (String.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "State"))
            {
                OnResourceStatusChange((IResource)sender);
            }
        }

        /// <summary>
        /// Remove and Replace unhook removed resources and drop their jobs; Add and Replace hook
        /// new resources and evaluate them; Reset re-hooks and evaluates every resource in the
        /// state.
        /// </summary>
        private void Resources_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            var monitorMemberChanges = sender is IMemberPropertyCollectionChanged;

            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove || e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Replace)
            {
                if (!monitorMemberChanges)
                {
                    foreach (IResource resource in e.OldItems)
                    {
                        // Per-resource handlers exist only when the collection does not forward
                        // member changes.
                        resource.PropertyChanged -= Resource_PropertyChanged;
                    }
                }

                lock (_subscribedOfflineRadeApps)
                {
                    // Jobs are matched by resource reference; Replace runs both this removal and
                    // the addition below.
                    foreach (var resource in e.OldItems)
                    {
                        RadeProgress job = (from p in _subscribedOfflineRadeApps where p.Resource == resource select p).FirstOrDefault();
                        if (job != null)
                        {
                            _subscribedOfflineRadeApps.Remove(job);
                        }
                    }
                }
            }
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add || e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Replace)
            {
                foreach (IResource r in e.NewItems)
                {
                    if (!monitorMemberChanges)
                    {
                        r.PropertyChanged += Resource_PropertyChanged;
                    }
                    OnResourceStatusChange(r);
                }
            }
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                // we are cleaned of all the old stuff
                foreach (IResource r in _state.Resources)
                {
                    if (!monitorMemberChanges)
                    {
                        // Removing before adding keeps a resource that was already hooked from
                        // getting the handler twice; a failed removal is logged and the add still
                        // happens.
                        try { r.PropertyChanged -= Resource_PropertyChanged; }
                        catch (Exception x) { LogTrace.Rade.Error(x, "Error - ignore"); }
                        r.PropertyChanged += Resource_PropertyChanged;
                    }
                    OnResourceStatusChange(r);
                }
            }
        }

        /// <summary>
        /// Adds a new job to the shared list, then queues its deployment when the type is Upgrade
        /// or Initial; a None job is only tracked.
        /// </summary>
        private RadeProgress AddJob(IResource resource, JobType type, bool isForeground)
        {
            string rid = resource.RID;

            LogTrace.Rade.Trace("AddJob rid={0} type={1}", rid, type);
            RadeProgress job = new RadeProgress(resource, this);

            lock (_subscribedOfflineRadeApps)
            {
                _subscribedOfflineRadeApps.Add(job);
            }

            if (type == JobType.Upgrade || type == JobType.Initial)
            {
                BeginDeployApp(job, type, isForeground);
            }

            return job;
        }

        /// <summary>
        /// Gets a RAD file into a temp file, asks RADE to renew the license from it, and logs an
        /// event-log warning on any failure; the temp file is deleted in every case.
        /// </summary>
        private void RenewOfflineLicense(IResource resource, bool foreground)
        {
            using (LogTrace.Rade.Block("RenewOfflineLicense {0}", resource))
            {
                string licenseFile = null;
                uint rc = 0;
                try
                {
                    licenseFile = GetRadFile(resource, foreground);
                    rc = RadePnaDLL.RadePNA_RenewOfflineLicense(licenseFile);
#pragma warning disable S2583 // Conditionally executed code should be reachable
                    // A nonzero return code is turned into an exception so that it gets the same
                    // warning and trace as a failure to fetch the file.
                    if (rc != 0)
#pragma warning restore S2583 // Conditionally executed code should be reachable
                    {
                        throw new Exception("Call to RadePNA_RenewOfflineLicense failed");
                    }
                }
                catch (Exception x)
                {
                    Log.Write(EventLogEntryType.Warning, CommonResource.LogMsgLicenseRenewFailure, resource.FriendlyName, resource.RID);
                    LogTrace.Rade.Error(x, "Failed to renewed the license for: {0} err={1}", resource.RID, rc);
                }
                finally
                {
                    try
                    {
                        if (licenseFile != null)
                        {
                            File.Delete(licenseFile);
                        }
                    }
                    catch (Exception x)
                    {
                        LogTrace.Rade.Error(x, "Error - ignore");
                    }
                }
            }
        }

        /// <summary>
        /// One worker pass: refreshes every job on a copy of the list and feeds each into the
        /// overall progress, keeping _hasWork set while any job is still running.
        /// </summary>
        private void UpdateJobs()
        {
            using (LogTrace.Rade.Block("UpdateJobs"))
            {
                try
                {
                    // Cleared first so that only jobs still in progress, or an exception, set it
                    // again during this pass.
                    _hasWork = false;

                    // this could be updated by separate threads so for thread safety we make a copy
                    IList<RadeProgress> subscribedRadeApps;
                    lock (_subscribedOfflineRadeApps)
                    {
                        subscribedRadeApps = new List<RadeProgress>(_subscribedOfflineRadeApps);
                    }

                    // Reuses the state's overall RADE progress or creates one and publishes it;
                    // without a state the new object is used only for this pass.
                    OverallRadeProgress overall = _state?.GlobalProgress as OverallRadeProgress;

                    if (overall == null)
                    {
                        overall = new OverallRadeProgress();
                        if (_state != null)
                        {
                            _state.GlobalProgress = overall;
                        }
                    }

                    // All jobs are noted between StartBatchUpdate and EndBatchUpdate.
                    overall.StartBatchUpdate();

                    foreach (RadeProgress job in subscribedRadeApps)
                    {
                        using (LogTrace.Rade.Block(TraceKind.Debug, "Update job {0}", job))
                        {
                            job.Refresh();

                            overall.NoteJob(job);

                            if (job.InProgress)
                            {
                                LogTrace.Rade.Trace(TraceKind.Debug, "Job {0} in progress", job.Rid);
                                _hasWork = true;
                            }
                        }
                    }

                    overall.EndBatchUpdate();
                }
                catch (Exception x)
                {
                    LogTrace.Rade.Error(x, "Exception in UpdateJobs");
                    // retry later
                    _hasWork = true;
                }
            }
        }

        // Visible so we can try calling this from the uninstaller
        public static void RadeCleanupOnUninstall(String reg, String rid)
        {
            try
            {
                if (RadeUtils.IsOfflineRadeApp_ByReg(reg))
                {
                    RadePnaDLL.RadePNA_OfflineAppDelete(rid);
                }
            }
            catch (Exception remRadeProblem)
            {
                LogTrace.Rade.NetworkError(remRadeProblem, "Remove Rade app failed");
            }
        }

        /// <summary>
        /// Logs anything that escapes DoWork and then rethrows it, leaving it unhandled on this
        /// thread.
        /// </summary>
        private void DoWork_ThreadStartWrapper()
        {
            try
            {
                DoWork();
            }
            catch (Exception x)
            {
                LogTrace.Rade.Error(x, "Exception bubbled to ThreadStart");
                throw;
            }
        }

        /// <summary>
        /// Endless worker loop: update jobs when there is work, pause one second so that queued
        /// deployments can progress, then block on the monitor if no work remains.
        /// </summary>
        private void DoWork()
        {
            while (true)
            {
                if (_hasWork)
                {
                    LogTrace.Rade.Trace("RadeDeployDownloader: UpdateJobs");
                    UpdateJobs();
                }

                // let background jobs queue up work
                Thread.Sleep(1000);

                // The flag is rechecked under the same lock that KickMonitorThread pulses under,
                // so a kick made just before this check is not missed.
                lock (lockObject)
                {
                    if (!_hasWork)
                    {
                        LogTrace.Rade.Trace("RadeDeployDownloader: no work");
                        Monitor.Wait(lockObject);
                        LogTrace.Rade.Trace("RadeDeployDownloader: wake");
                    }
                }
            }
        }

        /// <summary>
        /// Clears the registry RADE flag, marks the resource as not for offline use, clears both
        /// update flags and drops its job, which is matched here by RID rather than by reference.
        /// </summary>
        internal void ForceAppToNonRade(IResource resource)
        {
            using (LogTrace.Rade.Block("Force all to non-rade {0}", resource))
            {
                Installer.ClearRadeDeployAppFlag_ByReg(resource.LocalRegistryKey);

                resource.SupportsOfflineUse = false;
                resource.ClearFlag(SubscriptionState.SS_UPDATE_AVAILABLE | SubscriptionState.SS_UPDATE_FORCED);

                // Delete the job if one exists
                lock (_subscribedOfflineRadeApps)
                {
                    RadeProgress job = _subscribedOfflineRadeApps.FirstOrDefault(rp => rp.Rid == resource.RID);
                    if (job != null)
                    {
                        _subscribedOfflineRadeApps.Remove(job);
                    }
                }
            }
        }

        /// <summary>
        /// Retries with the job's current type, allowing prompts only when the state allows UI
        /// prompts.
        /// </summary>
        internal void RetryJob(RadeProgress job) => RetryJob(job, IsMainWindowOpen());

        // Interactive
        private void RetryJob(RadeProgress job, bool isForeground)
        {
            // The job is redeployed with its own type; OnResourceStatusChange sets an errored
            // job's type to Initial so that a retry starts from scratch.
            BeginDeployApp(job, job.Job, isForeground);
            KickMonitorThread();
        }

        /// <summary>
        /// Records the job type, then queues DeployApp on the shared background job list under a
        /// name built from the RID.
        /// </summary>
        private void BeginDeployApp(RadeProgress job, JobType type, bool isForeground)
        {
            using (LogTrace.Rade.Block("BeginDeployApp({0})", job.Rid))
            {
                if (Config.TreatOfflineAppsAsOnline)
                {
                    LogTrace.Rade.Trace("Offline Rade disabled - abort (unexpected code path)");
                }
                else
                {
                    job.Job = type;
                    BackgroundJobList.Instance.StartAsyncAction(
                                    "radedeploy-" + job.Rid,
                                    delegate { DeployApp(job, isForeground); });
                }
            }
        }

        /// <summary>
        /// Fetches the RAD file and connects to the package share, resolves the target version for
        /// an upgrade, starts the native deployment, then wakes the worker. Failures mark the job
        /// only if the resource is still subscribed or subscribing.
        /// </summary>
        private void DeployApp(RadeProgress job, bool isForeground)
        {
            using (LogTrace.Rade.Block("DeployApp({0})", job.Rid))
            {
                string radeFileName = null;
                try
                {
                    // The lock is static, so only one RAD file fetch and share connection runs at
                    // a time across all instances.
                    lock (globalMutex_getRadFile)
                    {
                        radeFileName = GetRadFile(job.Resource, isForeground);
                        if (!RadeUtils.ConnectToPackageShare(job.Rid, true, true))
                        {
                            throw new Exception("Could not connect to package share");
                        }
                    }

                    if (job.Job == JobType.Upgrade)
                    {
                        // Upgrades need the remote package version; -1 means it could not be read,
                        // and the deployment fails.
                        job.TargetVersion = RadeUtils.GetVersion(RadeUtils.GetRemotePackageLocation(job.Rid), true);
                        if (job.TargetVersion == -1)
                        {
                            throw new Exception("Could not determine target upgrade version");
                        }

                        LogTrace.Rade.Trace("Target version is {0}", job.TargetVersion);
                    }

                    LogTrace.Rade.Trace("DeployApp: Rad file is: {0}", radeFileName);

                    CallPNADeploy(radeFileName, job.Rid, job);

                    KickMonitorThread();
                }
                catch (Exception x)
                {
                    // After a failure the error is reported only if the app is still subscribed;
                    // the five-second wait comes before the job is marked FailedToDeploy.
                    if (job.Resource.State.IsLogicallySubscribed()
                        || job.Resource.State.IsSubscribing())
                    {
                        LogTrace.Rade.Error(x, "DeployApp failed: {0} - wait 5 secs and report", job.Rid);
                        // Tell progress page and give the server time to tell us the new state
                        Thread.Sleep(5000);
                        job.ErrorType = ProgressErrorType.FailedToDeploy;
                        job.Percentage = 0;
                    }
                    else
                    {
                        LogTrace.Rade.Error(x, "DeployApp failed for {0} but no longer subscribed - won't report error.", job.Rid);
                    }
                }
                finally
                {
                    try
                    {
                        // The temp RAD file is removed whether or not the deployment started; a
                        // failed delete is only traced.
                        if (radeFileName != null
                            && File.Exists(radeFileName))
                        {
                            File.Delete(radeFileName);
                        }
                    }
                    catch (Exception x)
                    {
                        LogTrace.Rade.Error(x, "Error - ignore");
                    }
                }
            }
        }

        /// <summary>
        /// Calls RadePNA_DeployStart up to four times, stopping on success or on a permanent code.
        /// Success stores the returned handle on the job; otherwise the job gets an error type and
        /// zero percent, and a warning is written to the event log.
        /// </summary>
        private void CallPNADeploy(string radeFileName, string rid, RadeProgress job)
        {
            using (LogTrace.Rade.Block("DeployApp: - worker thread start (rid={0})", rid))
            {
                ProgressErrorType errorType = ProgressErrorType.FailedToDeploy;
                uint rc = 0;
                try
                {

                    IntPtr h = IntPtr.Zero;
                    // Example: a code inside the permanent range on the first attempt stops at
                    // once and reports NoBestFitPackage; any other nonzero code after four
                    // attempts reports FailedToDeploy.
                    for (int i = 0; i < 4; i++) // retry loop since failures appear to be intermittent
                    {
                        rc = RadePnaDLL.RadePNA_DeployStart(radeFileName, out h, true);
                        if (rc == 0 || (rc >= MINPERMANENTERROR && rc <= MAXPERMANENTERROR))
                        {
                            break;
                        }
                        LogTrace.Rade.Trace("retry failed rade deploy rc={0}", rc);
                    }
                    if (rc == 0)
                    {
                        job.Handle = h;
                    }
                    else if (rc >= MINPERMANENTERROR && rc <= MAXPERMANENTERROR)
                    {
                        errorType = ProgressErrorType.NoBestFitPackage;
                        throw new Exception("Package did not contain suitable target");
                    }
                    else
                    {
                        // RADE fail
                        throw new Exception("Failed (err=" + rc + ")");
                    }

                    LogTrace.Rade.Trace("DeployApp succeeded: {0}", job.Rid);
                }
                catch (Exception x)
                {
                    job.ErrorType = errorType;
                    job.Percentage = 0;
                    LogTrace.Rade.Error(x, "DeployApp failed: {0} Return Value = {1}", job.Rid, rc);
                    Log.Write(EventLogEntryType.Warning, CommonResource.LogMsgStreamingAppDeployFailure, job.Resource.FriendlyName, job.Rid, rc);
                }
            }
        }

        /// <summary>
        /// Shared by every instance; DeployApp holds it around GetRadFile and the share connection.
        /// </summary>
        private readonly static object globalMutex_getRadFile = new object();
        /// <summary>
        /// Asks the resource's provider, which must be an IRADProvider, for RAD content and writes
        /// it line by line to a new temp file, which the caller must delete. BrowserName lines are
        /// rewritten to the resource's RID, and each PackageLocation value is stored in the
        /// resource's registry key. A missing provider, a provider of another kind or null content
        /// throws.
        /// </summary>
        private string GetRadFile(IResource resource, bool allowCredUi)
        {
            string radeFileName = null;

                IProvider farm = resource.Provider;
                if (farm == null)
                {
                    throw new Exception("Could get farm");
                }
                else {
                    if (!(farm is IRADProvider))
                    {
                        throw new Exception("store is not a rad provider");
                    }

                    string radeFileContent = ((IRADProvider)farm).GetRadFile(resource, allowCredUi);
                    if (radeFileContent == null)
                    {
                        throw new Exception("Failed to get RAD file");
                    }

                    radeFileName = OsUtils.GenTempFile();

                    // change browser name so rade doesn't get in the way
                    StringReader r = new StringReader(radeFileContent);
                    // The temp file is written as UTF-16 and overwritten rather than appended.
                    using (TextWriter w = new StreamWriter(radeFileName, false, Encoding.Unicode))
                    {
                        string line;
                        while ((line = r.ReadLine()) != null)
                        {
                            if (line.StartsWith("BrowserName="))
                            {
                                line = "BrowserName=" + resource.RID;
                            }

                            // Every PackageLocation line is stored in the registry in turn, so the
                            // last one in the content is what remains.
                            if (line.StartsWith("PackageLocation="))
                            {
                                string packageLocation = line.Substring("PackageLocation=".Length);
                                Installer.SetRadePackage_ByReg(resource.LocalRegistryKey, packageLocation);
                            }

                            w.WriteLine(line);
                        }

                        w.Flush();
                    }
                }
            return radeFileName;
        }
    }
}
