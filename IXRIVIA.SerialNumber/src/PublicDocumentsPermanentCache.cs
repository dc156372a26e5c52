namespace IXRIVIA.SerialNumber
{
    using System;
    using System.IO;

    /// <summary>
    /// stores things in the public document folder
    /// </summary>
    /// <since>
    ///     v3.0.0
    /// </since>
    public class PublicDocumentsPermanentCache : IPermanentCache
    {
        #region IPermanentCache Members
        private readonly string _cacheDirectory;
        private readonly IFileWrapper _fileWrapper;

        #region Internals
        #region Constructors
        /// <summary>
        /// construct an instance
        /// </summary>
        /// <since>
        ///     v3.0.0
        /// </since>
        public PublicDocumentsPermanentCache(string cacheDirectory = null, IFileWrapper fileWrapper = null)
        {
            // Defaults to a ".ixrivia" folder under the all-users documents folder so every
            // account on the machine reads the same stored value.
            _cacheDirectory = cacheDirectory ?? Path.Combine(
                Environment.GetFolderPath(folder: Environment.SpecialFolder.CommonDocuments), ".ixrivia");
            // Only the existence check goes through the wrapper; reads, writes and deletes still
            // hit the real file system.
            _fileWrapper = fileWrapper ?? new FileWrapper();
        }
        #endregion
        #endregion

        /// <summary>
        /// create a directory if it does not exist
        /// </summary>
        /// <since>
        ///     v3.0.0
        /// </since>
        /// <param name="cacheDirectory">directory to create</param>
        private void CreateCacheDirectory(string cacheDirectory)
        {
            // Called before every get, set and delete, so even a plain read creates the folder if
            // it is missing.
            if (!Directory.Exists(path: cacheDirectory))
            {
                Directory.CreateDirectory(path: cacheDirectory);
            }
        }

        /// <summary>
        /// retrieves an item from non volatile storage without regard for
        /// concrete underlying storage implementations
        /// </summary>
        /// <param name="name">its name</param>
        /// <returns>its value</returns>
        /// <since>
        ///     v3.0.0
        /// </since>
        public string GetItem(string name)
        {
            CreateCacheDirectory(cacheDirectory: _cacheDirectory);
            // Each key maps to "<name>.key" in the cache folder, e.g. "serial_number" becomes
            // "serial_number.key".
            string path = Path.Combine(path1: _cacheDirectory, path2: $"{name}.key");
            if (_fileWrapper.Exists(path: path))
            {
                // Starts empty so a file that exists but cannot be read returns an empty string
                // rather than null.
                string value = string.Empty;
                try
                {
#pragma warning disable IXRIVIA3002 // Potentially unchecked API from System.IO.File.ReadAllText
                    value = File.ReadAllText(path: path);
#pragma warning restore IXRIVIA3002 // Potentially unchecked API from System.IO.File.ReadAllText
                }
                catch
                {
                    // eat it
                }
                // Callers must handle empty as well as null; the serial heuristic rejects both,
                // which forces a fresh lookup.
                return value;
            }
            // Null means no file exists, as distinct from an unreadable one.
            return null;
        }

        /// <summary>
        /// sets things from a value to a key
        /// </summary>
        /// <since>
        ///     v3.0.0
        /// </since>
        /// <param name="name">key</param>
        /// <param name="value">value</param>
        /// <exception cref="ArgumentException">Thrown names cannot be represented with the filesystem.</exception>
        public void SetItem(string name, string value)
        {
            CreateCacheDirectory(cacheDirectory: _cacheDirectory);
            string path = Path.Combine(path1: _cacheDirectory, path2: $"{name}.key");
            try
            {
                // Overwrites any existing file for this key.
                File.WriteAllText(path: path, contents: value);
            }
            catch
            {
                // Every write failure, whether a bad name or denied access, is reported as
                // ArgumentException and the original exception is dropped.
                throw new ArgumentException(message: "Name contains invalid characters or file access violation.");
            }
        }

        /// <summary>
        /// removes an item
        /// </summary>
        /// <since>
        ///     v3.0.0
        /// </since>
        /// <param name="name">to delete</param>
        public void DeleteItem(string name)
        {
            CreateCacheDirectory(cacheDirectory: _cacheDirectory);
            string path = Path.Combine(path1: _cacheDirectory, path2: $"{name}.key");
            try
            {
#pragma warning disable IXRIVIA3014 // Potentially unchecked API from System.IO.File.Delete
                // File.Delete does not fail when the file is absent, so deleting a missing key
                // succeeds quietly.
                File.Delete(path: path);
#pragma warning restore IXRIVIA3014 // Potentially unchecked API from System.IO.File.Delete
            }
            catch
            {
                // Failures are rewrapped the same way as in SetItem.
                throw new ArgumentException(message: "Name contains invalid characters or file access violation.");
            }
        }
        #endregion
    }
}
