namespace Lanrora.Model
{
    using System.ComponentModel;

    /// <summary>
    /// An app of the user's, implemented by the host program. SetFlag and ClearFlag change State
    /// and raise its change.
    /// </summary>
    public interface IResource : INotifyPropertyChanged, IDbDump
    {
        string RID { get; }

        string LocalRegistryKey { get; }

        string FriendlyName { get; }

        IProvider Provider { get; }

        SubscriptionState State { get; }

        ServerSubscriptionState ServerState { get; }

        IProgressInfo Progress { get; set; }

        bool SupportsOfflineUse { get; set; }

        void SetFlag(SubscriptionState flags);

        void ClearFlag(SubscriptionState flags);
    }

    public interface IProvider
    {
    }

    public interface IRADProvider : IProvider
    {
        /// <summary>
        /// The text of the app's RAD file, or null when it can't be had.
        /// </summary>
        string GetRadFile(IResource resource, bool allowCredUi);
    }
}
