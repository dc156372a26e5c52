using System;

namespace TelvoVio.Plugins.PacMan
{
    /// <summary>
    /// An installed package as the package manifest lists it.
    /// </summary>
    public interface IPackageManifestItem
    {
        string Name { get; }
        string Description { get; }
        Guid Guid { get; }
        string Path { get; }
    }
}
