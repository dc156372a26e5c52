namespace IXRIVIA.SerialNumber
{
    using System.Collections.Generic;

    /// <summary>
    /// stores data only for the session
    /// </summary>
    /// <since>
    ///     v3.0.0
    /// </since>
    internal class MemoryPermanentCache : IPermanentCache
    {
        /// <summary>
        /// Lives only as long as this instance, so values set here never survive the process and
        /// each new instance starts empty.
        /// </summary>
        private readonly IDictionary<string, string> _cache = new Dictionary<string, string>();

        #region IPermanentCache Members
        /// <summary>
        /// delete an item
        /// </summary>
        /// <since>
        ///     v3.0.0
        /// </since>
        /// <param name="name">key</param>
        public void DeleteItem(string name)
        {
            // Removing a missing key is a no-op rather than an error, matching a delete of a file
            // that is not there.
            _cache.Remove(key: name);
        }

        /// <summary>
        /// get an item
        /// </summary>
        /// <since>
        ///     v3.0.0
        /// </since>
        /// <param name="name">key</param>
        /// <returns>value</returns>
        public string GetItem(string name)
        {
            // A missing key yields null, the same signal the file-backed cache gives for an absent
            // file, so callers treat both alike.
            return _cache.TryGetValue(key: name, value: out string item) ? item : null;
        }

        /// <summary>
        /// set an item
        /// </summary>
        /// <since>
        ///     v3.0.0
        /// </since>
        /// <param name="name">key</param>
        /// <param name="value">value</param>
        public void SetItem(string name, string value)
        {
            // Indexer assignment overwrites an existing key instead of throwing as Add would.
            _cache[key: name] = value;
        }
        #endregion
    }
}
