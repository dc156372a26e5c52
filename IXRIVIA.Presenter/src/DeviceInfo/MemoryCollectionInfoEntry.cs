using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace IXRIVIA.DeviceInfo;

/// <summary>
///     Represents an entry in device information regarding device memory that may be composed of multiple sticks.
/// </summary>
internal class MemoryCollectionInfoEntry : AbstractDeviceInfoEntry, IEnumerable<MemoryInfoEntry> {
    /// <summary>
    ///     The interval at which memory stick information should be updated.
    ///     As memory stick information probably won't change unless the device is opened, this prevents unnecessary queries.
    /// </summary>
    private static readonly TimeSpan UpdateInterval = TimeSpan.FromHours(24);

    /// <summary>
    ///     Enumeration of <see cref="MemoryInfoEntry" />s which represent device memory sticks.
    /// </summary>
    private IEnumerable<MemoryInfoEntry> _memory;
    /// <summary>
    /// MinValue together with the null check makes the first Update query.
    /// </summary>
    private DateTime _lastUpdated = DateTime.MinValue;

    /// <summary>
    ///     Gets an enumerator representing the device's memory.
    /// </summary>
    /// <returns>
    ///     The enumerate for the device's memory.
    /// </returns>
    public IEnumerator<MemoryInfoEntry> GetEnumerator() {
        // This throws until Update has populated the list.
        return _memory.GetEnumerator();
    }

    /// <summary>
    ///     Gets an enumerator representing the device's memory.
    /// </summary>
    /// <returns>
    ///     The enumerate for the device's memory.
    /// </returns>
    IEnumerator IEnumerable.GetEnumerator() {
        return _memory.GetEnumerator();
    }

    /// <summary>
    ///     Updates the information on device memory.
    /// </summary>
    public override Task Update() {
        return Task.Run(async () => {
            // Modules are re-read at most once a day. Each refresh replaces every entry, because
            // MemoryInfoEntry is immutable.
            if (_memory == null || DateTime.UtcNow - _lastUpdated > UpdateInterval) {
                // The timestamp is set before querying, so a failed query is not retried for a
                // full day.
                _lastUpdated = DateTime.UtcNow;

                using (ManagementClass memoryClass = new ManagementClass("Win32_PhysicalMemory")) {
                    using (ManagementObjectCollection memories = memoryClass.GetInstances(new EnumerationOptions {
                               ReturnImmediately = true, Rewindable = false, DirectRead = true, EnumerateDeep = false
                           })) {
                        // ToList forces every entry to be built while the collection is still
                        // open, and each object is disposed after its properties are copied.
                        _memory = memories
                            .Cast<ManagementObject>()
                            .Select(memory => {
                                using (memory) {
                                    return new MemoryInfoEntry(memory);
                                }
                            })
                            .ToList();
                    }
                }
            }

            // This await has no effect, because MemoryInfoEntry.Update completes immediately.
            foreach (MemoryInfoEntry memory in _memory) {
                await memory.Update();
            }
        });
    }

    /// <summary>
    ///     Gets an object representing a serializable version of the device's memory information.
    /// </summary>
    /// <returns>
    ///     An object representing the memory information.
    /// </returns>
    public override object Serialize() {
        // The result is returned as a lazy sequence rather than an array, so it is evaluated when
        // serialised.
        return _memory
            .Select(memory => memory.Serialize());
    }
}
