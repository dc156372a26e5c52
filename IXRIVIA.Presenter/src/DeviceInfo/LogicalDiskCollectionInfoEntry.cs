using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IXRIVIA.DeviceInfo;

/// <summary>
///     Represents an entry in device information regarding a reference to a <see cref="LogicalDiskInfoEntry" />
///     collection.
/// </summary>
internal class LogicalDiskCollectionInfoEntry : AbstractDeviceInfoEntry, IEnumerable<LogicalDiskInfoEntry> {
    private readonly string[] _deviceIds;
    private IEnumerable<LogicalDiskInfoEntry> _logicalDisks;

    /// <summary>
    ///     Creates an instance of <see cref="LogicalDiskCollectionInfoEntry" />.
    /// </summary>
    /// <param name="deviceIds">
    ///     The device IDs representing a disk drives's logical disks.
    /// </param>
    public LogicalDiskCollectionInfoEntry(string[] deviceIds) {
        _deviceIds = deviceIds;
    }

    /// <summary>
    ///     Gets an enumerator representing the disk drive's logical disks.
    /// </summary>
    /// <returns>
    ///     The enumerate for the disk drive's logical disks.
    /// </returns>
    public IEnumerator<LogicalDiskInfoEntry> GetEnumerator() {
        return _logicalDisks.GetEnumerator();
    }

    /// <summary>
    ///     Gets an enumerator representing the disk drive's logical disks.
    /// </summary>
    /// <returns>
    ///     The enumerate for the disk drive's logical disks.
    /// </returns>
    IEnumerator IEnumerable.GetEnumerator() {
        // This throws until Update has built the list.
        return _logicalDisks.GetEnumerator();
    }

    /// <summary>
    ///     Updates the information on device's disk drive partitions.
    /// </summary>
    public override Task Update() {
        return Task.Run(async () => {
            // The entries are created once from the IDs captured at construction.
            if (_logicalDisks == null) {
                _logicalDisks = _deviceIds
                    .Select(deviceId => new LogicalDiskInfoEntry(deviceId))
                    .ToList();
            }

            // Each logical disk applies its own thirty-second interval, so calling this often
            // stays cheap.
            foreach (LogicalDiskInfoEntry logicalDisk in _logicalDisks) {
                await logicalDisk.Update();
            }
        });
    }

    /// <summary>
    ///     Gets an object representing a serializable version of the device's logical disks.
    /// </summary>
    /// <returns>
    ///     An object representing the logical disks.
    /// </returns>
    public override object Serialize() {
        // Returns an array snapshot, and throws when Update has not run.
        return _logicalDisks
            .Select(logicalDisk => logicalDisk.Serialize())
            .ToArray();
    }
}
