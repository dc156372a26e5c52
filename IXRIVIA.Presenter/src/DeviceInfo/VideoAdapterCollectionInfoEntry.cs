/*
 * Lists the display adapters from Win32Native.GetDisplayAdapterEnumerator, one
 * VideoAdapterInfoEntry per DeviceID. The list is rebuilt once more than 24 hours have passed,
 * which the MinValue stamp makes true on the first call, and each Update then updates every entry
 * in turn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IXRIVIA.DeviceInfo.Native;

namespace IXRIVIA.DeviceInfo
{
    internal class VideoAdapterCollectionInfoEntry : AbstractDeviceInfoEntry, IEnumerable<VideoAdapterInfoEntry>
    {
        private static readonly TimeSpan UpdateInterval = TimeSpan.FromHours(24);

        private IEnumerable<VideoAdapterInfoEntry> _adapters = Array.Empty<VideoAdapterInfoEntry>();
        
        private DateTime _lastUpdated = DateTime.MinValue;
        
        public override Task Update()
        {
            return Task.Run(async () =>
            {
                if (_adapters == null || DateTime.UtcNow - _lastUpdated > UpdateInterval)
                {
                    // Every record sharing a DeviceID goes into one entry; ToList fixes the
                    // result, so later updates act on the same objects rather than on freshly
                    // built ones.
                    _adapters = Win32Native.GetDisplayAdapterEnumerator()
                        .GroupBy(adapter => adapter.DeviceID)
                        .Select(grouping => new VideoAdapterInfoEntry(grouping.ToArray()))
                        .ToList();

                    _lastUpdated = DateTime.UtcNow;
                }
                
                foreach (var adapter in _adapters)
                {
                    await adapter.Update();
                }
            });
        }

        public override object Serialize()
        {
            return _adapters.Select(adapter => adapter.Serialize());
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _adapters.GetEnumerator();
        }

        public IEnumerator<VideoAdapterInfoEntry> GetEnumerator()
        {
            return _adapters.GetEnumerator();
        }
    }
}
