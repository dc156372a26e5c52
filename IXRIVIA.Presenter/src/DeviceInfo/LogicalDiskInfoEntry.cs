using System;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace IXRIVIA.DeviceInfo;

/// <summary>
///     Represents an entry in device information regarding a device drive's logical disk.
/// </summary>
internal class LogicalDiskInfoEntry : AbstractDeviceInfoEntry {
    /// <summary>
    ///     The interval at which logical disk information should be updated.
    /// </summary>
    private static readonly TimeSpan UpdateInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    ///     Creates a new instance of <see cref="LogicalDiskInfoEntry" />.
    /// </summary>
    /// <param name="deviceId">
    ///     The ID of the device represented by <see cref="LogicalDiskInfoEntry" />.
    /// </param>
    public LogicalDiskInfoEntry(string deviceId) {
        // MinValue ensures that the first Update always queries.
        LastUpdated = DateTime.MinValue;

        DeviceId = deviceId;
    }

    /// <summary>
    ///     The last time the disk information was updated.
    /// </summary>
    public DateTime LastUpdated { get; private set; }

    /// <summary>
    ///     The ID of the device represented by <see cref="LogicalDiskInfoEntry" />.
    /// </summary>
    public string DeviceId { get; }
    /// <summary>
    ///     Whether the logical disk is compressed.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>Compressed</c> in <c>Win32_LogicalDisk</c>.
    /// </remarks>
    public bool Compressed { get; private set; }
    /// <summary>
    ///     A description of the logical disk.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>Description</c> in <c>Win32_LogicalDisk</c>.
    /// </remarks>
    public string Description { get; private set; }
    /// <summary>
    ///     The drive type of the logical disk.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>DriveType</c> in <c>Win32_LogicalDisk</c>.
    /// </remarks>
    public string DriveType { get; private set; }
    /// <summary>
    ///     The file system type of the logical disk.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>FileSystem</c> in <c>Win32_LogicalDisk</c>.
    /// </remarks>
    public string FileSystem { get; private set; }
    /// <summary>
    ///     The free space of the logical disk.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>FreeSpace</c> in <c>Win32_LogicalDisk</c>.
    /// </remarks>
    public ulong FreeSpace { get; private set; }
    /// <summary>
    ///     The media type of the logical disk.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>MediaType</c> in <c>Win32_LogicalDisk</c>.
    /// </remarks>
    public string MediaType { get; private set; }
    /// <summary>
    ///     The name of the logical disk.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>Name</c> in <c>Win32_LogicalDisk</c>.
    /// </remarks>
    public string Name { get; private set; }
    /// <summary>
    ///     Size of the logical disk in bytes.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>Size</c> in <c>Win32_LogicalDisk</c>.
    /// </remarks>
    public ulong Size { get; private set; }
    /// <summary>
    ///     The name of the volume of the logical disk.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>VolumeName</c> in <c>Win32_LogicalDisk</c>.
    /// </remarks>
    public string VolumeName { get; private set; }
    /// <summary>
    ///     The serial number of the volume of the logical disk.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>VolumeSerialNumber</c> in <c>Win32_LogicalDisk</c>.
    /// </remarks>
    public string VolumeSerialNumber { get; private set; }

    /// <summary>
    ///     Updates the information on device's logical disk.
    /// </summary>
    public override Task Update() {
        return Task.Run(() => {
            // Unlike the other entries, this one has no null check, so it relies on the MinValue
            // start to force the first query.
            if (DateTime.UtcNow - LastUpdated < UpdateInterval) {
                return;
            }

            // The timestamp is set before querying, so a failure is not retried until thirty
            // seconds have passed.
            LastUpdated = DateTime.UtcNow;

            // Backslashes and quotes are escaped for the WQL string literal.
            using (ManagementObjectSearcher logicalDiskSearcher = new ManagementObjectSearcher(
                       "root\\CIMV2",
                       $"SELECT * FROM Win32_LogicalDisk WHERE DeviceID=\"{DeviceId.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"",
                       new EnumerationOptions {
                           ReturnImmediately = true, Rewindable = false, DirectRead = true, EnumerateDeep = false
                       })) {
                using (ManagementObjectCollection logicalDisks = logicalDiskSearcher.Get()) {
                    using (ManagementObject logicalDisk = logicalDisks.Cast<ManagementObject>().FirstOrDefault()) {
                        if (logicalDisk == null) {
                            // When the volume has disappeared, the previous values are kept.
                            return;
                        }

                        Compressed = logicalDisk.GetManagementObjectEntryOrDefault("Compressed", false);
                        Description = logicalDisk.GetManagementObjectEntryOrDefault<string>("Description");
                        // The raw code is checked against the enum, and unknown values map to 0,
                        // so ToString never yields a bare number.
                        var driveTypeId = logicalDisk.GetManagementObjectEntryOrDefault("DriveType", 0U);
                        var driveTypeValue =
                            (DriveType)(Enum.IsDefined(typeof(DriveType), driveTypeId) ? driveTypeId : 0);
                        DriveType = driveTypeValue.ToString();
                        FileSystem = logicalDisk.GetManagementObjectEntryOrDefault<string>("FileSystem");
                        FreeSpace = logicalDisk.GetManagementObjectEntryOrDefault("FreeSpace", 0UL);
                        // The media type uses the same mapping: undefined codes fall back to the
                        // enum's zero member.
                        var mediaTypeId = logicalDisk.GetManagementObjectEntryOrDefault("MediaType", 0U);
                        var mediaTypeValue =
                            (MediaType)(Enum.IsDefined(typeof(MediaType), mediaTypeId) ? mediaTypeId : 0);
                        MediaType = mediaTypeValue.ToString();
                        Name = logicalDisk.GetManagementObjectEntryOrDefault<string>("Name");
                        Size = logicalDisk.GetManagementObjectEntryOrDefault("Size", 0UL);
                        VolumeName = logicalDisk.GetManagementObjectEntryOrDefault<string>("VolumeName");
                        VolumeSerialNumber = logicalDisk.GetManagementObjectEntryOrDefault<string>("VolumeSerialNumber");
                    }
                }
            }
        });
    }
}
