namespace IXRIVIA
{
    /// <summary>
    /// Event arguments class for when a key has changed.
    /// </summary>
    public class KeyChangedEventArgs : NamedValueCacheKeyEventArgs
    {
        /// <summary>
        /// The value before the key was changed.
        /// </summary>
        public string OldValue { get; internal set; }
        /// <summary>
        /// The value after the key was changed.
        /// </summary>
        public string NewValue { get; internal set; }
    }
}
