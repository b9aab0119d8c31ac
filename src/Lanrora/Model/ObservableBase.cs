namespace Lanrora.Model
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Xml;

    public interface IDbDump
    {
        void DbDumpChild(XmlElement parent, string options);

        void DbDumpSelf(XmlElement e, string options);
    }

    /// <summary>
    /// The names already raised in one cascade of property changes.
    /// </summary>
    public struct PropertyChangeBlock
    {
        private HashSet<string> raised;

        internal bool Add(string name)
        {
            if (raised == null)
            {
                raised = new HashSet<string>();
            }
            return raised.Add(name);
        }
    }

    public abstract class ObservableBase : INotifyPropertyChanged, IDbDump
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the change and starts a cascade of the changes that depend on it.
        /// </summary>
        protected void NotifyPropertyChanged(string name)
        {
            var block = new PropertyChangeBlock();
            NotifyPropertyChanged(ref block, name);
        }

        /// <summary>
        /// Raises a change inside a cascade, once per name.
        /// </summary>
        protected void NotifyPropertyChanged(ref PropertyChangeBlock block, string name)
        {
            if (block.Add(name))
            {
                NotifyPropertyChanged_NoCheck(name);
                OnPropertyChanges(ref block, name);
            }
        }

        protected void NotifyPropertyChanged_NoCheck(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Raises, through NotifyPropertyChanged(ref block, ...), the changes that follow from
        /// this one.
        /// </summary>
        protected virtual void OnPropertyChanges(ref PropertyChangeBlock block, string name)
        {
        }

        protected static bool Eq(string name, string other)
        {
            return String.Equals(name, other, StringComparison.Ordinal);
        }

        public virtual void DbDumpChild(XmlElement parent, string options)
        {
            DbDumpSelf(Utils.AppendChild(parent, GetType().Name), options);
        }

        public virtual void DbDumpSelf(XmlElement e, string options)
        {
            e.SetAttribute("Type", GetType().FullName);
        }
    }
}
