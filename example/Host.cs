/*
 * Supplies the objects the downloader works on: HostResource describes one app by RID and profile
 * path, HostRadProvider turns such a resource into RAD file text, and HostState holds the
 * resources in an observable collection and allows no UI prompts. Constructing a HostResource
 * writes the app's offline deploy flag and RID to the registry. Its state changes only through
 * SetFlag and ClearFlag, which raise PropertyChanged for State. HostRadProvider casts to
 * HostResource, so any other IResource throws InvalidCastException.
 */
namespace Lanrora.Streaming.Example
{
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.IO;
    using System.Xml;
    using Lanrora.Install.Env;
    using Lanrora.Model;

    /// <summary>
    /// An app installed for offline use: subscribed, installed and enabled, and marked as an
    /// offline app of its RID.
    /// </summary>
    public class HostResource : IResource
    {
        /// <summary>
        /// Starts at SS_SUBSCRIBED | SS_INSTALLED | SS_ENABLED, 0x19, so LocallyInstalledAndEnabled
        /// and IsLogicallySubscribed hold from construction on.
        /// </summary>
        private SubscriptionState state = SubscriptionState.SS_SUBSCRIBED | SubscriptionState.SS_INSTALLED | SubscriptionState.SS_ENABLED;

        public HostResource(string rid, string profilePath, IProvider provider)
        {
            RID = rid;
            // Resolved against the current directory, so a relative path such as
            // share\Word.profile is absolute before it reaches the RAD file.
            ProfilePath = Path.GetFullPath(profilePath);
            // The file name without its extension, e.g. Word for C:\share\Word.profile; the RAD
            // file also uses it as browser and initial app name.
            FriendlyName = Path.GetFileNameWithoutExtension(profilePath);
            Provider = provider;
            // Must follow the RID assignment, since LocalRegistryKey reads RID; the registry key
            // is thus named by the RID.
            Installer.SetRadeDeployApp_ByReg(LocalRegistryKey, rid);
            SupportsOfflineUse = true;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string RID { get; }

        public string LocalRegistryKey => RID;

        public string FriendlyName { get; }

        /// <summary>
        /// The package's .profile on the share.
        /// </summary>
        public string ProfilePath { get; set; }

        public IProvider Provider { get; }

        public SubscriptionState State => state;

        public ServerSubscriptionState ServerState { get; set; }

        public IProgressInfo Progress { get; set; }

        public bool SupportsOfflineUse { get; set; }

        public void SetFlag(SubscriptionState flags)
        {
            ChangeState(state | flags);
        }

        public void ClearFlag(SubscriptionState flags)
        {
            ChangeState(state & ~flags);
        }

        private void ChangeState(SubscriptionState newState)
        {
            // Skips the event when the flags are unchanged, e.g. SetFlag(SS_INSTALLED) on the
            // initial state raises nothing.
            if (newState != state)
            {
                state = newState;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("State"));
            }
        }

        public void DbDumpChild(XmlElement parent, string options)
        {
            DbDumpSelf(Utils.AppendChild(parent, "Resource"), options);
        }

        public void DbDumpSelf(XmlElement e, string options)
        {
            e.SetAttribute("RID", RID);
            e.SetAttribute("State", state.ToString());
        }

        public override string ToString()
        {
            return RID;
        }
    }

    /// <summary>
    /// The farm: its RAD file names the app and the package's profile.
    /// </summary>
    public class HostRadProvider : IRADProvider
    {
        public string GetRadFile(IResource resource, bool allowCredUi)
        {
            var app = (HostResource)resource;
            return "BrowserName=" + app.FriendlyName + "\r\n"
                + "PackageLocation=" + app.ProfilePath + "\r\n"
                + "FriendlyName=" + app.FriendlyName + "\r\n"
                + "InitialApp=" + app.FriendlyName + "\r\n";
        }
    }

    public class HostState : IGlobalState
    {
        public ObservableCollection<IResource> Resources { get; } = new ObservableCollection<IResource>();

        public INotifyPropertyChanged GlobalProgress { get; set; }

        public bool AllowUIPrompts => false;
    }
}
