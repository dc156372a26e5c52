namespace IXRIVIA.SerialNumber
{
    using System.IO;

    /// <summary>
    /// wrap File to make it mockable
    /// </summary>
    /// <since>
    ///     v3.0.0
    /// </since>
    public class FileWrapper : IFileWrapper
    {
        #region IFileWrapper Members

        /// <summary>
        /// check if a file exists
        /// </summary>
        /// <since>
        ///     v3.0.0
        /// </since>
        /// <param name="path">path</param>
        /// <returns>whether it exists</returns>
        public bool Exists(string path)
        {
            // Kept as a bare pass-through so tests can swap in a fake; any extra logic here would
            // not be exercised by those tests.
            return File.Exists(path: path);
        }
        #endregion
    }
}
