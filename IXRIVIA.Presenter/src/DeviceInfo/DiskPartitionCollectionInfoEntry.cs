using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IXRIVIA.DeviceInfo;

/// <summary>
///     Represents an entry in device information regarding a device's disk drive partitions.
/// </summary>
internal class DiskPartitionCollectionInfoEntry : AbstractDeviceInfoEntry, IEnumerable<DiskPartitionInfoEntry> {
    /// <summary>
    /// The IDs are fixed at construction, and the entries built from them are created once.
    /// </summary>
    private readonly string[] _deviceIds;
    private IEnumerable<DiskPartitionInfoEntry> _partitions;

    /// <summary>
    ///     Creates an instance of <see cref="DiskPartitionCollectionInfoEntry" />.
    /// </summary>
    /// <param name="deviceIds">
    ///     The device IDs representing a disk drives's partitions.
    /// </param>
    public DiskPartitionCollectionInfoEntry(string[] deviceIds) {
        _deviceIds = deviceIds;
    }

    /// <summary>
    ///     Gets an enumerator representing the disk drive's partitions.
    /// </summary>
    /// <returns>
    ///     The enumerate for the disk drive's partitions.
    /// </returns>
    public IEnumerator<DiskPartitionInfoEntry> GetEnumerator() {
        // This throws until Update has been called, because the partition list is built lazily.
        return _partitions.GetEnumerator();
    }

    /// <summary>
    ///     Gets an enumerator representing the disk drive's partitions.
    /// </summary>
    /// <returns>
    ///     The enumerate for the disk drive's partitions.
    /// </returns>
    IEnumerator IEnumerable.GetEnumerator() {
        return _partitions.GetEnumerator();
    }

    /// <summary>
    ///     Updates the information on device's disk drive partitions.
    /// </summary>
    public override Task Update() {
        return Task.Run(async () => {
            // The entry list is built only once, so later calls refresh the same entry objects and
            // keep their per-entry timestamps.
            if (_partitions == null) {
                _partitions = _deviceIds
                    .Select(deviceId => new DiskPartitionInfoEntry(deviceId))
                    .ToList();
            }

            // Partitions are updated one after another rather than in parallel, which keeps the
            // management queries sequential.
            foreach (DiskPartitionInfoEntry partition in _partitions) {
                await partition.Update();
            }
        });
    }

    /// <summary>
    ///     Gets an object representing a serializable version of the device's disk drive
    ///     partition information.
    /// </summary>
    /// <returns>
    ///     An object representing the disk drive partition information.
    /// </returns>
    public override object Serialize() {
        // The result is materialised with ToArray, so it is a snapshot. It throws when Update has
        // not yet run.
        return _partitions
            .Select(partition => partition.Serialize())
            .ToArray();
    }
}
