/*
 * Tracks one RADE deployment job for a resource and exposes its state as bindable progress
 * properties. Refresh polls the native DeployStatus call through Handle and feeds the result into
 * Percentage and ErrorType. OnPropertyChanges then reacts to those changes: reaching 100 records
 * completion in the registry and ends the job, an error closes the handle, and a new Job resets
 * percentage, error and completion. The error state is mirrored into the resource's registry key
 * by the ErrorType setter and read back by LoadErrorFromRegistry. The native handle belongs to
 * this object, and the paths that end or reset a job release it through CloseHandle.
 */
namespace Lanrora.Streaming
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Xml;
    using Lanrora.Install;
    using Lanrora.Install.Env;
    using Lanrora.Logger;
    using Lanrora.Model;

    // Intended for UI binding.
    // Derive for IProgressInfo (even though this is for Rade) so that the EventDataProvider can bind
    // against it.
    internal class RadeProgress : ObservableBase, IProgressInfo, INotifyPropertyChanged, IDbDump
    {
        /// <summary>
        /// Holds 0 to 100 as reported by the native status call; SoFar and JobSize treat 100 as the
        /// whole job.
        /// </summary>
        private double _percentage;
        private JobType action;
        private readonly IResource resource;
        private readonly RadeDeployDownloader downloader;
        /// <summary>
        /// Backing field for ErrorType; LoadErrorFromRegistry writes it directly, so the value just
        /// read is not written back to the registry.
        /// </summary>
        private ProgressErrorType errorType;
        /// <summary>
        /// Guards the completion branch so the registry updates run once per job; it is cleared
        /// whenever Job changes.
        /// </summary>
        private bool isComplete;

        /// <summary>
        /// Version the job should leave installed; Refresh treats 0 as accepting any positive local
        /// version after a not-found status.
        /// </summary>
        public int TargetVersion;

        protected override void OnPropertyChanges(ref PropertyChangeBlock block, string name)
        {
            base.OnPropertyChanges(ref block, name);

            if (Eq(name, "Percentage"))
            {
                // On the first change to 100 the update-package flag is cleared, deploy-complete
                // is set and the stored error is removed. Job then becomes None, so Complete stays
                // true even after the Job branch resets Percentage to 0.
                if (!isComplete && _percentage == 100)
                {
                    // We are done. Clear flags in registry
                    Installer.SetUpdatePackage_ByReg(resource.LocalRegistryKey, false);
                    Installer.SetRadeDeployComplete_ByReg(resource.LocalRegistryKey, true);
                    Installer.SetDownloadError_ByReg(resource.LocalRegistryKey, null);

                    // Success.
                    isComplete = true;
                    ResourceSubscriptionStateUtils.ClearFlag(resource, SubscriptionState.ChangeBits);

                    Job = JobType.None;
                    CloseHandle();
                }
                // Any percentage change clears an earlier error, including the resets to 0 done by
                // Retry and by a Job change.
                ErrorType = ProgressErrorType.None;
            }
            else if (Eq(name, "ErrorType"))
            {
                // HasError and InProgress are computed from ErrorType, so their listeners are
                // notified alongside it.
                NotifyPropertyChanged(ref block, "HasError");
                NotifyPropertyChanged(ref block, "InProgress");
                if (HasError)
                {
                    // Error
                    CloseHandle();
                }
            }
            else if (Eq(name, "Job"))
            {
                // Restarting the timestamp gives the new job a full stale window before the
                // Percentage setter can flag it.
                LastProgressTimestamp = DateTime.Now;
                Percentage = 0; // Only sets if change
                ErrorType = ProgressErrorType.None;
                isComplete = false;
                if (Job == JobType.None)
                {
                    // No handle to manage any more. Cleanup just in case something went wrong
                    CloseHandle();
                }
                NotifyPropertyChanged(ref block, "InProgress");
            }
        }

        /// <summary>
        /// Starts at MaxValue, so the stale check in the Percentage setter cannot fire until a Job
        /// change or a real progress change sets it.
        /// </summary>
        private DateTime LastProgressTimestamp = DateTime.MaxValue;
        /// <summary>
        /// A zero value means no native job exists to poll or close; CloseHandle resets it to zero.
        /// </summary>
        internal IntPtr Handle = IntPtr.Zero;

        public RadeProgress(IResource resource, RadeDeployDownloader downloader)
        {
            // The resource points back at this progress object before the fields are assigned.
            resource.Progress = this;
            this.resource = resource;
            this.downloader = downloader;
            Job = JobType.None;
        }

        public override void DbDumpChild(XmlElement parent, string options)
        {
            XmlElement r = Utils.AppendChild(parent, "RadeProgress");
            DbDumpSelf(r, options);
        }

        public override void DbDumpSelf(XmlElement e, string options)
        {
            // The "!presource" option skips dumping the resource when the resource is already the
            // parent, which avoids dumping it twice or recursing.
            if (!options.Contains("!presource")) // (sometimes the resource is the parent!)
            {
                ((IDbDump)resource).DbDumpChild(e, options);
            }
            Utils.AppendChild(e, "Action").InnerText = Enum.GetName(typeof(JobType), action);
            Utils.AppendChild(e, "ErrorType").InnerText = errorType.ToString();
            Utils.AppendChild(e, "Percentage").InnerText = this._percentage.ToString();
            base.DbDumpSelf(e, options);
        }

        public void CancelAllErrors()
        {
            // Unlike CancelAllErrorsStatusOnly, also asks the downloader to move the app off RADE
            // before the job is dropped.
            downloader.ForceAppToNonRade(resource);
            CloseHandle();
            Job = JobType.None;
        }

        public void CancelAllErrorsStatusOnly()
        {
            CloseHandle();
            Job = JobType.None;
        }


        public void Retry()
        {
            // Error and percentage are cleared and the old handle released before the downloader
            // restarts the job, so the retried job begins from a clean state.
            downloader.ClearNetworkLoginFailure();
            ErrorType = ProgressErrorType.None;
            Percentage = 0;
            CloseHandle();
            downloader.RetryJob(this);
        }

        /// <summary>
        /// Exceptions from the native close are only traced, and Handle is zeroed either way, so a
        /// second call does nothing.
        /// </summary>
        private void CloseHandle()
        {
            if (Handle != IntPtr.Zero)
            {
                try
                {
                    RadePnaDLL.RadePNA_DeployClose(Handle);
                }
                catch (Exception e)
                {
                    Tracer.Rade.UninterestingError(e, "Error closing rade handle (ignore)");
                }
                Handle = IntPtr.Zero;
            }
        }

        public override string ToString()
        {
            return "RadeProgress(" + resource.RID + ")";
        }

        // IProgressInfo
        public IResource Resource
        {
            get
            {
                return resource;
            }
        }

        public string Rid
        {
            get
            {
                return resource.RID;
            }
        }

        public double SoFar
        {
            get
            {
                // Only Download and Update jobs report progress, as Percentage out of 100; any
                // other job reports 0 of 0.
                if (Job == JobType.Download || Job == JobType.Update)
                {
                    return Percentage;
                }
                return 0;
            }
        }

        public double JobSize
        {
            get
            {
                if (Job == JobType.Download || Job == JobType.Update)
                {
                    return 100;
                }
                return 0;
            }
        }

        public double Percentage
        {
            get
            {
                return _percentage;
            }
            set
            {
                // Only a real change counts as progress and moves LastProgressTimestamp forward.
                if (value != _percentage)
                {
                    LastProgressTimestamp = DateTime.Now;
                    // InProgress depends on Percentage through Complete (100 means complete), so
                    // it is compared before and after the change.
                    bool before = InProgress;
                    _percentage = value;
                    NotifyPropertyChanged("Percentage");
                    if (before != InProgress)
                    {
                        NotifyPropertyChanged_NoCheck("InProgress");
                    }
                }
                else if (DateTime.Now - Config.RadeStaleDelayBeforeError > LastProgressTimestamp)
                {
                    // No progress for a significant time for cancel.
                    Tracer.Rade.Trace("No rade progress for {0} (last change at {1}). Cancel job",
                                                       Rid, LastProgressTimestamp);
                    Log.Write(EventLogEntryType.Warning, CommonResource.LogMsgRadeStale, Resource.FriendlyName, Rid);
                    ErrorType = ProgressErrorType.RadeInternal;
                }
            }
        }

        public ProgressErrorType ErrorType
        {
            get
            {
                return errorType;
            }
            set
            {
                // The registry is updated before listeners are notified: None removes the stored
                // error, any other value stores its enum name.
                if (errorType != value)
                {
                    errorType = value;
                    if (value == ProgressErrorType.None)
                    {
                        Installer.SetDownloadError_ByReg(resource.LocalRegistryKey, null);
                    }
                    else
                    {
                        Installer.SetDownloadError_ByReg(resource.LocalRegistryKey, value.ToString());
                    }
                    NotifyPropertyChanged("ErrorType");
                }
            }
        }

        public bool HasError
        {
            get
            {
                return ProgressErrorTypeExtensions.IsError(ErrorType);
            }
        }

        public bool Complete
        {
            get
            {
                // A fresh object with Job None is therefore Complete and not InProgress.
                return Job == JobType.None || Percentage == 100;
            }
        }

        public bool InProgress
        {
            get
            {
                return !Complete && !HasError;
            }
        }

        public JobType Job
        {
            get
            {
                return action;
            }
            set
            {
                if (action != value)
                {
                    action = value;
                    NotifyPropertyChanged("Job");
                }
            }
        }

        /// <summary>
        /// Polling step: it returns early when the job is finished, failed or absent, and drops the
        /// job if the resource is no longer installed and enabled locally.
        /// </summary>
        internal void Refresh()
        {
            if (HasError || Complete)
                return;
            if (Job == JobType.None)
                return;
            if (!Resource.State.LocallyInstalledAndEnabled())
            {
                // Seems to be normal on Hotfix removal, interesting as we'll treat the app as
                // still needing an upgrade
                Tracer.Rade.Trace("Refresh - drop job as not subscribed {0}", Resource);
                Job = JobType.None;
                return;
            }
            // This inconsistency is only reported through an assertion; polling still continues.
            if (Job == JobType.Update && Resource.State.ReadyToUpdate())
            {
                Tracer.Rade.AssertFailed("RadeDeployDownloader - inconsistent state");
            }

            // When FakeStreamingErrors is set, "t" gives RadeInternal and any other text gives
            // NetworkUnavailable, without touching the native job.
            if (Config.FakeStreamingErrors != null && (Job == JobType.Update || Job == JobType.Download))
            {
                if (Config.FakeStreamingErrors == "t")
                {
                    ErrorType = ProgressErrorType.RadeInternal;
                }
                else
                {
                    ErrorType = ProgressErrorType.NetworkUnavailable;
                }
                return;
            }

            // A job with no handle has nothing to poll yet.
            if (Handle == IntPtr.Zero)
                return;
            uint percent;
            uint rc;
            try
            {
                rc = RadePnaDLL.RadePNA_DeployStatus(Handle, out percent);
            }
            catch (Exception e)
            {
                Tracer.Rade.Error(e, "RadePNA_DeployStatus - exception for {0} {1} handle={2}", Job, Rid, Handle);
                ErrorType = ProgressErrorType.RadeInternal;
                return;
            }
            Tracer.Rade.Trace(TraceKind.Poll, "RadePNA_DeployStatus for {0} {1} handle={2} rc={3} percentage={4}", Job, Rid, Handle, rc, percent);
            // Not-found is taken as success only when the local version is positive and matches
            // the target, or when the target is 0. For example, target 5 with local 5 completes,
            // local 4 fails, and target 0 with local 0 fails.
            if (rc == 1168) // ERROR_NOT_FOUND win32 - appears to be what 'unexpected shutdown' looks like
            {
                int localVersion = RadeUtils.GetLocalVersion(Resource);
                if (localVersion > 0 && (localVersion == TargetVersion || TargetVersion == 0))
                {
                    Tracer.Rade.Trace("DeployStatus for job {0} returned Not found == COMPLETE", Rid);
                    Percentage = 100;
                }
                else
                {
                    Tracer.Rade.Trace("DeployStatus for job {0} returned Not found === ERROR", Rid);
                    Log.Write(EventLogEntryType.Warning, CommonResource.LogMsgRadeVanish, Resource.FriendlyName, Rid);
                    ErrorType = ProgressErrorType.RadeInternal;
                }
                return;
            }

            if (rc != 0)
            {
                Tracer.Rade.Trace("DeployStatus for job {0} returned  error {1}", Rid, rc);
                Log.Write(EventLogEntryType.Warning, "Unexpeted rade error", Resource.FriendlyName, Rid);
                ErrorType = ProgressErrorType.RadeInternal;
                return;
            }

            // An update that reports 100% is trusted only if the local version equals
            // TargetVersion.
            if (Job == JobType.Update && percent == 100)
            {
                Tracer.Rade.Trace("DeployStatus for job {0} returned  100%. Check version", Rid);
                int localVersion = RadeUtils.GetLocalVersion(Resource);
                if (localVersion == TargetVersion)
                {
                    Percentage = 100;
                }
                else
                {
                    Tracer.Rade.Trace("UpdateJob: {0} claiming 100% but local version is {1} and target version is {2}", Rid, localVersion, TargetVersion);
                    // Reassigning the current value leaves progress unchanged, so a version that
                    // never catches up eventually trips the stale timeout in the Percentage
                    // setter.
                    Percentage = _percentage;
                }
                return;
            }

            // Download jobs, and updates below 100%, take the native percentage directly.
            Percentage =  percent;
        }

        public void Cancel()
        {
            // Only clears the update-package registry flag; the job, its error state and its
            // handle are left untouched.
            Installer.SetUpdatePackage_ByReg(resource.LocalRegistryKey, false);
        }

        internal void LoadErrorFromRegistry()
        {
            // Without a registry key nothing is loaded and the current error is kept.
            if (resource.LocalRegistryKey != null)
            {
                var txt = Installer.GetDownloadError_ByReg(resource.LocalRegistryKey);
                if (string.IsNullOrEmpty(txt))
                {
                    ErrorType = ProgressErrorType.None;
                }
                else
                {
                    try
                    {
                        // Parsing ignores case; unparsable text is traced and leaves the current
                        // error in place.
                        errorType = (ProgressErrorType)Enum.Parse(typeof(ProgressErrorType), txt, true);
                        NotifyPropertyChanged_NoCheck("ErrorType");
                    }
                    catch (Exception)
                    {
                        Tracer.Rade.Trace("Failed to load error type from string '{0}'", txt);
                    }
                }
            }
        }
    }
}
