namespace IXRIVIA
{
    /// <summary>
    /// Event arguments class for when a key has been created.
    /// </summary>
    public class KeyCreatedEventArgs : NamedValueCacheKeyEventArgs
    {
        /// <summary>
        /// The value of the key after creation.
        /// </summary>
        public string NewValue { get; internal set; }
    }
}
