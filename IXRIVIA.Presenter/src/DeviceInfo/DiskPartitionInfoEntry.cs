using System;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace IXRIVIA.DeviceInfo;

/// <summary>
///     Represents an entry in device information regarding a device drive's disk drive partition.
/// </summary>
internal class DiskPartitionInfoEntry : AbstractDeviceInfoEntry {
    /// <summary>
    ///     The interval at which disk partition information should be updated.
    /// </summary>
    private static readonly TimeSpan UpdateInterval = TimeSpan.FromMinutes(15);

    /// <summary>
    ///     Creates a new instance of <see cref="DiskPartitionInfoEntry" />.
    /// </summary>
    /// <param name="deviceId">
    ///     The ID of the device represented by <see cref="DiskPartitionInfoEntry" />.
    /// </param>
    public DiskPartitionInfoEntry(string deviceId) {
        LastUpdated = DateTime.MinValue;

        DeviceId = deviceId;
    }

    /// <summary>
    ///     The last time the disk information was updated.
    /// </summary>
    public DateTime LastUpdated { get; private set; }

    /// <summary>
    ///     The ID of the device represented by <see cref="DiskPartitionInfoEntry" />.
    /// </summary>
    public string DeviceId { get; }
    /// <summary>
    ///     The type of device partition.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>Type</c> in <c>Win32_DiskPartition</c>.
    /// </remarks>
    public string Type { get; private set; }
    /// <summary>
    ///     Whether the device partition contains the files required to boot the OS.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>Bootable</c> in <c>Win32_DiskPartition</c>.
    /// </remarks>
    public bool Bootable { get; private set; }
    /// <summary>
    ///     Whether the device partition is a primary disk partition.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>PrimaryPartition</c> in <c>Win32_DiskPartition</c>.
    /// </remarks>
    public bool Primary { get; private set; }
    /// <summary>
    ///     Size of the device partition in bytes.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>Size</c> in <c>Win32_DiskPartition</c>.
    /// </remarks>
    public ulong Size { get; private set; }

    /// <summary>
    ///     Logical disks associated with the device partition.
    /// </summary>
    public LogicalDiskCollectionInfoEntry LogicalDisks { get; private set; }

    /// <summary>
    ///     Updates the information on device's disk drive partitions.
    /// </summary>
    public override Task Update() {
        return Task.Run(async () => {
            // The partition is queried on the first call or after fifteen minutes; logical disks
            // are refreshed on every call regardless.
            if (LogicalDisks == null || DateTime.UtcNow - LastUpdated > UpdateInterval) {
                // The timestamp is set before querying, so a failed query waits a full interval
                // before it is retried.
                LastUpdated = DateTime.UtcNow;

                // Backslashes and quotes are escaped so the device ID stays a valid WQL string
                // literal.
                using (ManagementObjectSearcher diskPartitionSearcher =
                       new ManagementObjectSearcher("root\\CIMV2",
                           $"SELECT * FROM Win32_DiskPartition WHERE DeviceID=\"{DeviceId.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"",
                           new EnumerationOptions {
                               ReturnImmediately = true, Rewindable = false, DirectRead = true, EnumerateDeep = false
                           })) {
                    using (ManagementObjectCollection diskPartitions = diskPartitionSearcher.Get()) {
                        using (ManagementObject diskPartition = diskPartitions.Cast<ManagementObject>()
                                   .FirstOrDefault()) {
                            if (diskPartition == null) {
                                // When the partition is no longer found, the stale values are kept
                                // and the logical disk refresh is skipped.
                                return;
                            }

                            Type = diskPartition.GetManagementObjectEntryOrDefault<string>("Type");
                            Bootable = diskPartition.GetManagementObjectEntryOrDefault("Bootable", false);
                            Primary = diskPartition.GetManagementObjectEntryOrDefault("PrimaryPartition", false);
                            Size = diskPartition.GetManagementObjectEntryOrDefault("Size", 0UL);

                            // Unlike the disk level, the logical disk list is built only once.
                            // Volumes added to this partition later are not picked up.
                            if (LogicalDisks == null) {
                                using (ManagementObjectCollection logicalDisks = diskPartition.GetRelated(
                                           "Win32_LogicalDisk", "Win32_LogicalDiskToPartition", "", "", "Dependent",
                                           "Antecedent", false, new EnumerationOptions {BlockSize = 20})) {
                                    // Each related object is disposed as soon as its DeviceID has
                                    // been read.
                                    LogicalDisks = new LogicalDiskCollectionInfoEntry(logicalDisks
                                        .Cast<ManagementObject>()
                                        .Select(logicalDisk => {
                                            using (logicalDisk) {
                                                return logicalDisk.GetManagementObjectEntryOrDefault<string>(
                                                    "DeviceID");
                                            }
                                        })
                                        .ToArray());
                                }
                            }
                        }
                    }
                }
            }

            // The null-conditional operator skips the logical disk update when the list was never
            // built.
            await LogicalDisks?.Update();
        });
    }
}
