using System;

namespace IXRIVIA
{
    /// <summary>
    /// Provides event based tracking for a single key in the NamedValueCache
    /// </summary>
    public class KeyWatcher
    {
        /// <summary>
        /// Set by NamedValueCache when the watcher is created; Value reads through it, so it must
        /// not be null.
        /// </summary>
        internal NamedValueCache Cache { get; set; }
        /// <summary>
        /// The name of the key this watcher corresponds to.
        /// </summary>
        public string Key { get; internal set; }
        /// <summary>
        /// The current value for the Key of the key this watcher corresponds to.
        /// </summary>
        public string Value => Cache.GetValue(Key);
        /// <summary>
        /// Event triggered when the key has been changed.
        /// </summary>
        public event EventHandler<KeyChangedEventArgs> Changed;
        /// <summary>
        /// Event triggered when the key has been created.
        /// </summary>
        public event EventHandler<KeyCreatedEventArgs> Created;
        /// <summary>
        /// Event triggered when the key has been deleted.
        /// </summary>
        public event EventHandler<KeyDeletedEventArgs> Deleted;
        /// <summary>
        /// Internal method to trigger the <see cref="Changed"/> event.
        /// </summary>
        /// <param name="args"></param>
        internal void RaiseChangedEvent(object sender, KeyChangedEventArgs args)
        {
            // Handlers run on the caller's thread, which for file events is the watcher thread
            // while the cache lock is held.
            Changed?.Invoke(sender, args);
        }
        /// <summary>
        /// Internal method to trigger the <see cref="Created"/> event.
        /// </summary>
        /// <param name="args"></param>
        internal void RaiseCreatedEvent(object sender, KeyCreatedEventArgs args)
        {
            Created?.Invoke(sender, args);
        }
        /// <summary>
        /// Internal method to trigger the <see cref="Deleted"/> event.
        /// </summary>
        /// <param name="args"></param>
        internal void RaiseDeletedEvent(object sender, KeyDeletedEventArgs args)
        {
            Deleted?.Invoke(sender, args);
        }
    }
}
