/*
 * Carries the registry label and the server values of a MeshCentral2 entry; Update has nothing to
 * refresh and completes at once.
 */
using System.Threading.Tasks;

namespace IXRIVIA.DeviceInfo.RmmToolCollectors
{
    class MeshCentral2Metadata : AbstractDeviceInfoEntry
    {
        public override Task Update()
        {
            return Task.CompletedTask;
        }

        public string Key { get; set; }
        public string MeshServerId { get; set; }
        public string MeshServerUrl { get; set; }
    }
}
