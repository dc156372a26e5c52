/*
 * Fixed record of one remote-management tool found by a collector: vendor, the tool's client id
 * and optional extra details held as another entry. LastUpdated is the UTC creation time, and
 * Update completes at once without re-reading anything.
 */
using System;
using System.Threading.Tasks;

namespace IXRIVIA.DeviceInfo
{
    internal class RmmInfoEntry : AbstractDeviceInfoEntry
    {
        public RmmInfoEntry(string vendor, string rmmClientId, AbstractDeviceInfoEntry metadata = null)
        {
            LastUpdated = DateTime.UtcNow;
            Vendor = vendor;
            RmmClientId = rmmClientId;
            Metadata = metadata;
        }
        
        
        public override Task Update()
        {
            return Task.CompletedTask;
        }

        public DateTime LastUpdated { get; }

        public string Vendor { get; }

        public string RmmClientId { get; }
        
        public AbstractDeviceInfoEntry Metadata { get; }
    }
}
