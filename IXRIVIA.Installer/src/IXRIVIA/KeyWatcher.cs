using System;

namespace IXRIVIA
{
    /// <summary>
    /// Per-key event source handed out by the NamedValueCache indexer; it only raises events that
    /// the cache pushes to it.
    /// </summary>
    public class KeyWatcher
    {
        public event EventHandler<KeyChangedEventArgs> Changed;

        public event EventHandler<KeyCreatedEventArgs> Created;

        public event EventHandler<KeyDeletedEventArgs> Deleted;

        internal NamedValueCache Cache { get; set; }

        /// <summary>
        /// name of the namedvalue we are tracking and raising events for
        /// </summary>
        public string Key { get; internal set; }

        /// <summary>
        /// current value of the namedvalue we are tracking and raising events for
        /// </summary>
        public string Value
        {
            get
            {
                // Read from the cache on every access, so it follows later writes and reloads;
                // null when the key is absent.
                return this.Cache.GetValue(this.Key);
            }
        }

        internal void RaiseChangedEvent(object sender, KeyChangedEventArgs e)
        {
            Changed?.Invoke(sender, e);
        }

        internal void RaiseCreatedEvent(object sender, KeyCreatedEventArgs e)
        {
            Created?.Invoke(sender, e);
        }

        internal void RaiseDeletedEvent(object sender, KeyDeletedEventArgs e)
        {
            Deleted?.Invoke(sender, e);
        }
    }
}
