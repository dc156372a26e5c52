/*
 * Fixed record of one watched service: its name, whether the service control manager listed it,
 * and its status text, null when unlisted; Update does nothing.
 */
using System.Threading.Tasks;

namespace IXRIVIA.DeviceInfo
{
    internal class SystemServiceInfoEntry : AbstractDeviceInfoEntry
    {
        public SystemServiceInfoEntry(string name, bool exists, string status)
        {
            Name = name;
            Exists = exists;
            Status = status;
        }
        
        public override Task Update()
        {
            return Task.CompletedTask;
        }

        public string Name { get; }

        public bool Exists { get; }

        public string Status { get; }
    }
}
