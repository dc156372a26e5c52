using System;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace IXRIVIA.DeviceInfo;

/// <summary>
///     Represents an entry in device information regarding a server's disk drive.
/// </summary>
internal class DiskInfoEntry : AbstractDeviceInfoEntry {
    /// <summary>
    ///     The interval at which server disk information should be updated.
    ///     As disk information likely won't change too often, this prevents unnecessary queries.
    /// </summary>
    private static readonly TimeSpan UpdateInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    ///     Creates a new instance of <see cref="DiskInfoEntry" />.
    /// </summary>
    /// <param name="deviceId">
    ///     The ID of the device represented by <see cref="DiskInfoEntry" />.
    /// </param>
    public DiskInfoEntry(string deviceId) {
        // MinValue makes the first interval check pass, though the null Partitions check forces
        // the first query regardless.
        LastUpdated = DateTime.MinValue;

        DeviceId = deviceId;
    }

    /// <summary>
    ///     The last time the disk information was updated.
    /// </summary>
    public DateTime LastUpdated { get; private set; }

    /// <summary>
    ///     The ID of the device represented by <see cref="DiskInfoEntry" />.
    /// </summary>
    public string DeviceId { get; }
    /// <summary>
    ///     The capabilities of the disk.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>CapabilityDescriptions</c> in <c>Win32_DiskDrive</c>.
    /// </remarks>
    public string Capabilities { get; private set; }
    /// <summary>
    ///     The model of the disk.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>Model</c> in <c>Win32_DiskDrive</c>.
    /// </remarks>
    public string Model { get; private set; }
    /// <summary>
    ///     The interface type of the disk.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>InterfaceType</c> in <c>Win32_DiskDrive</c>.
    /// </remarks>
    public string InterfaceType { get; private set; }
    /// <summary>
    ///     The manufacturer of the disk.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>Manufacturer</c> in <c>Win32_DiskDrive</c>.
    /// </remarks>
    public string Manufacturer { get; private set; }
    /// <summary>
    ///     Whether media is mounted on the disk.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>MediaLoaded</c> in <c>Win32_DiskDrive</c>.
    /// </remarks>
    public bool MediaLoaded { get; private set; }
    /// <summary>
    ///     The media type of the disk.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>MediaType</c> in <c>Win32_DiskDrive</c>.
    /// </remarks>
    public string MediaType { get; private set; }
    /// <summary>
    ///     The serial number of the disk.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>SerialNumber</c> in <c>Win32_DiskDrive</c>.
    /// </remarks>
    public string SerialNumber { get; private set; }
    /// <summary>
    ///     The size of the disk.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>Size</c> in <c>Win32_DiskDrive</c>.
    /// </remarks>
    public ulong Size { get; private set; }

    /// <summary>
    ///     The partitions of the disk.
    /// </summary>
    public DiskPartitionCollectionInfoEntry Partitions { get; private set; }

    /// <summary>
    ///     Updates the information on device's disk.
    /// </summary>
    public override Task Update() {
        return Task.Run(async () => {
            // The query runs on the first call, or once more than five minutes have passed;
            // otherwise only the nested partitions are refreshed.
            if (Partitions == null || DateTime.UtcNow - LastUpdated > UpdateInterval) {
                // The timestamp is set before querying, so a failed or empty query still waits a
                // full interval before it is retried.
                LastUpdated = DateTime.UtcNow;

                // Backslashes and double quotes are escaped because they are special inside a WQL
                // string literal. For example, a device ID with one backslash reaches the query
                // with two.
                using (ManagementObjectSearcher diskSearcher =
                       new ManagementObjectSearcher("root\\CIMV2",
                           $"SELECT * FROM Win32_DiskDrive WHERE DeviceID=\"{DeviceId.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"",
                           new EnumerationOptions {
                               ReturnImmediately = true, Rewindable = false, DirectRead = true, EnumerateDeep = false
                           })) {
                    using (ManagementObjectCollection disks = diskSearcher.Get()) {
                        // Only the first match is used, since a DeviceID equality query is
                        // expected to return at most one disk.
                        using (ManagementObject disk = disks.Cast<ManagementObject>().FirstOrDefault()) {
                            if (disk == null) {
                                // When no disk matches, the earlier values and Partitions are
                                // kept. Returning here also skips the partition update below.
                                return;
                            }

                            // CapabilityDescriptions is a string array and is flattened into one
                            // comma-separated value, which is empty when the property is missing.
                            Capabilities = string.Join(",",
                                disk.GetManagementObjectEntryOrDefault("CapabilityDescriptions", Array.Empty<string>()));
                            Model = disk.GetManagementObjectEntryOrDefault<string>("Model");
                            InterfaceType = disk.GetManagementObjectEntryOrDefault<string>("InterfaceType");
                            Manufacturer = disk.GetManagementObjectEntryOrDefault<string>("Manufacturer");
                            MediaLoaded = disk.GetManagementObjectEntryOrDefault("MediaLoaded", false);
                            MediaType = disk.GetManagementObjectEntryOrDefault<string>("MediaType");
                            SerialNumber = disk.GetManagementObjectEntryOrDefault<string>("SerialNumber");
                            Size = disk.GetManagementObjectEntryOrDefault("Size", 0UL);

                            // The association is walked from the disk (Antecedent) to its
                            // partitions (Dependent). BlockSize 20 sets how many results are
                            // fetched per batch.
                            using (ManagementObjectCollection partitions = disk.GetRelated("Win32_DiskPartition",
                                       "Win32_DiskDriveToDiskPartition", "", "", "Dependent", "Antecedent", false,
                                       new EnumerationOptions {BlockSize = 20})) {
                                // The partition list is rebuilt on every refresh, so partitions
                                // added or removed show up after the next interval. Only the IDs
                                // are kept and each partition queries its own details.
                                Partitions = new DiskPartitionCollectionInfoEntry(partitions
                                    .Cast<ManagementObject>()
                                    .Select(partition => {
                                        // Each related object is disposed as soon as its ID has
                                        // been read, because ToArray consumes the whole sequence
                                        // before the collection is disposed.
                                        using (partition) {
                                            return partition.GetManagementObjectEntryOrDefault<string>("DeviceID");
                                        }
                                    })
                                    .ToArray());
                            }
                        }
                    }
                }
            }

            // The null-conditional operator skips the partition update when Partitions was never
            // set.
            await Partitions?.Update();
        });
    }
}
