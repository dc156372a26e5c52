namespace IXRIVIA.SerialNumber
{
    /// <summary>
    /// path resolver
    /// </summary>
    /// <since>
    ///     v3.0.0
    /// </since>
    public interface IPathResolver
    {
        /// <summary>
        /// find a place to store things
        /// </summary>
        /// <since>
        ///     v3.0.0
        /// </since>
        /// <returns>root storage path</returns>
        string FindRootStoragePath();

        /// <summary>
        /// create a directory
        /// </summary>
        /// <since>
        ///     v3.0.0
        /// </since>
        /// <param name="path">full path where to locate the new directory</param>
        void CreateNewDirectory(string path);
    }
}
