namespace IXRIVIA
{
    /// <summary>
    /// arguments class for when any key registered in the NamedValueCache has changed.
    /// </summary>
    public abstract class NamedValueCacheKeyEventArgs
    {
        /// <summary>
        /// The name of the key that has been updated.
        /// </summary>
        public string Key { get; internal set; }
    }
}
