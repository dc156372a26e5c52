/*
 * Contract a package type implements so the manager can install, start, stop, upgrade and
 * uninstall it and read its identity.
 */
using System;

namespace IXRIVIA.Core
{
    public interface IPackage
    {
        string Name { get; }
        string Description { get; }
        Guid Guid { get; }
        string Path { get; }
        Version Version { get; }
        PackageManager Manager { get; set; }

        void Install();

        void ShutdownPackage();
        bool Upgrade(IPackage newPackage);

        void StartPackage();

        void Uninstall();
    }
}
