namespace IXRIVIA.SerialNumber
{
    /// <summary>
    /// provides file system isolation for unit testing
    /// </summary>
    /// <since>
    ///     v3.0.0
    /// </since>
    public interface IFileWrapper
    {
        /// <summary>
        /// check if a file exists
        /// </summary>
        /// <since>
        ///     v3.0.0
        /// </since>
        /// <param name="path">path</param>
        /// <returns>whether it exists</returns>
        bool Exists(string path);
    }
}
