/*
 * Caches one DiskInfoEntry per drive returned by WMI Win32_DiskDrive, each built from the drive's
 * DeviceID alone. The drive list is rebuilt when it is missing or older than five minutes. Each
 * Update then awaits every disk's own Update in turn. Serialize materializes the results into an
 * array, and enumeration reads the cached list, so both need a prior Update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace IXRIVIA.DeviceInfo
{
    internal class DiskCollectionInfoEntry : AbstractDeviceInfoEntry, IEnumerable<DiskInfoEntry>
    {
        public override Task Update()
        {
            return Task.Run(async () =>
            {
                if (_disks == null || DateTime.UtcNow - _lastUpdated > UpdateInterval)
                {
                    using (var diskDrives = new ManagementClass("Win32_DiskDrive"))
                    using (var diskDriveInstances = diskDrives.GetInstances(new EnumerationOptions()
                    {
                        ReturnImmediately = true,
                        Rewindable = false,
                        DirectRead = true,
                        EnumerateDeep = false,
                    }))
                    {
                        // ToList reads every drive before the WMI collection is disposed.
                        _disks = diskDriveInstances
                            .Cast<ManagementObject>()
                            .Select(disk =>
                            {
                                using(disk)
                                {
                                    // The ManagementObject is disposed right after its DeviceID is
                                    // read; the entry gets only that string, which may be null.
                                    return new DiskInfoEntry(disk.GetManagementObjectEntryOrDefault<string>("DeviceID", null));
                                }
                            })
                            .ToList();
                    }
                    // The timestamp is set only after a successful build, so a failed query is
                    // retried on the next call.
                    _lastUpdated = DateTime.UtcNow;
                }
                foreach(var disk in _disks)
                {
                    await disk.Update();
                }
            });
        }
        public override object Serialize()
        {
            return _disks.Select(disk => disk.Serialize()).ToArray();
        }

        public IEnumerator<DiskInfoEntry> GetEnumerator()
        {
            return _disks.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _disks.GetEnumerator();
        }


        private IEnumerable<DiskInfoEntry> _disks;
        private DateTime _lastUpdated = DateTime.MinValue;

        /// <summary>
        /// This five-minute interval lets added or removed drives show up far sooner than the
        /// 24-hour refresh used for CPU and computer data.
        /// </summary>
        private static readonly TimeSpan UpdateInterval = TimeSpan.FromMinutes(5);
    }
}
