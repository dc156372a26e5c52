namespace TelvoVio.Core
{
    /// <summary>
    /// An operating-system update found by a platform update search.
    /// </summary>
    public interface IPlatformUpdatePackage
    {
        string PackageId { get; }
        string Title { get; }
    }
}
