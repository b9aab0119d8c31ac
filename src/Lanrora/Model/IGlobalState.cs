namespace Lanrora.Model
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;

    /// <summary>
    /// The host program's state, handed to a downloader's Register.
    /// </summary>
    public interface IGlobalState
    {
        ObservableCollection<IResource> Resources { get; }

        INotifyPropertyChanged GlobalProgress { get; set; }

        bool AllowUIPrompts { get; }
    }

    /// <summary>
    /// A collection that forwards its members' property changes.
    /// </summary>
    public interface IMemberPropertyCollectionChanged
    {
        bool MonitorMemberPropertyChanges { get; set; }

        event PropertyChangedEventHandler MemberPropertyChanged;
    }

    public interface IPackageDownloader
    {
        void Register(IGlobalState state);

        void Refresh(RefreshMode mode, bool foreground, IList<IProvider> providersToRefresh);
    }
}
