namespace IXRIVIA
{
    /// <summary>
    /// Event arguments class for when a key has been deleted.
    /// </summary>
    public class KeyDeletedEventArgs : NamedValueCacheKeyEventArgs
    {
        /// <summary>
        /// The value of the key before deletion.
        /// </summary>
        public string OldValue { get; internal set; }
    }
}
