/*
 * Caches one CpuInfoEntry per processor returned by a WMI Win32_Processor query. Update rebuilds
 * that list on a pool thread when there is none yet or the last build is more than 24 hours old,
 * then awaits each entry's Update in turn. Serialize and enumeration both read the cached list, so
 * they need Update to have run at least once.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Threading.Tasks;
using System.Management;
using System.Linq;

namespace IXRIVIA.DeviceInfo
{
    internal class CpuCollectionInfoEntry : AbstractDeviceInfoEntry, IEnumerable<CpuInfoEntry>
    {
        public override Task Update()
        {
            return Task.Run(async () =>
            {
                if (_cpus == null || DateTime.UtcNow - _lastUpdated > UpdateInterval)
                {
                    // Only the listed columns are selected; these are the ones CpuInfoEntry reads.
                    var cpuSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT DeviceId, Architecture, Caption, Manufacturer, Name, NumberOfCores, NumberOfLogicalProcessors, SerialNumber FROM Win32_Processor", new EnumerationOptions()
                    {
                        ReturnImmediately = true,
                        Rewindable = false,
                        DirectRead = true,
                        EnumerateDeep = false,
                    });
                    using (cpuSearcher)
                    using (var cpus = cpuSearcher.Get())
                    {
                        // ToList forces every result to be read while the searcher and collection
                        // are still open, and each ManagementObject is disposed once its entry has
                        // copied the values.
                        _cpus = cpus
                            .Cast<ManagementObject>()
                            .Select((cpu) =>
                            {
                                using(cpu)
                                {
                                    return new CpuInfoEntry(cpu);
                                }
                            })
                            .ToList();
                    }
                    // The timestamp is set only after a successful build, so a failed query is
                    // retried on the next call.
                    _lastUpdated = DateTime.UtcNow;
                }
                foreach (var cpu in _cpus)
                {
                    await cpu.Update();
                }
            });
        }
        public override object Serialize()
        {
            // The Select is not materialized, so the entries are serialized whenever the caller
            // enumerates the result.
            return _cpus.Select(cpu => cpu.Serialize());
        }

        public IEnumerator<CpuInfoEntry> GetEnumerator()
        {
            return _cpus.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _cpus.GetEnumerator();
        }

        private IEnumerable<CpuInfoEntry> _cpus;
        private DateTime _lastUpdated = DateTime.MinValue;

        private static readonly TimeSpan UpdateInterval = TimeSpan.FromHours(24);
    }
}
