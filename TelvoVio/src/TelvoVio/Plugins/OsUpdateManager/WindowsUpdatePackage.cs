/*
 * Adapts a Windows Update IUpdate to IPlatformUpdatePackage. It uses the update's identity
 * UpdateID as PackageId and exposes the update's title and the underlying update object.
 */
using TelvoVio.Core;
using WUApiLib;

namespace TelvoVio.Plugins.OsUpdateManager
{
    public class WindowsUpdatePackage : IPlatformUpdatePackage
    {
        private readonly IUpdate _Update;

        internal WindowsUpdatePackage( IUpdate update )
        {
            _Update = update;
        }

        public string PackageId => _Update.Identity.UpdateID;

        public string Title => _Update.Title;

        public IUpdate Update => _Update;
    }
}
