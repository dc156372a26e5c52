namespace IXRIVIA.SerialNumber
{
    /// <summary>
    /// a dictionary which stores its keys and values in non-volatile storage
    /// </summary>
    /// <since>
    ///     v3.0.0
    /// </since>
    public interface IPermanentCache
    {
        /// <summary>
        /// sets things from a value to a key
        /// </summary>
        /// <param name="name">key</param>
        /// <param name="value">value</param>
        /// <since>
        ///     v3.0.0
        /// </since>
        void SetItem(string name, string value);

        /// <summary>
        /// retrieves an item from non volatile storage without regard for concrete underlying storage implementations
        /// </summary>
        /// <since>
        ///     v3.0.0
        /// </since>
        /// <param name="name">its name</param>
        /// <returns>its value</returns>
        string GetItem(string name);

        /// <summary>
        /// removes an item
        /// </summary>
        /// <since>
        ///     v3.0.0
        /// </since>
        /// <param name="name">to delete</param>
        void DeleteItem(string name);
    }
}
