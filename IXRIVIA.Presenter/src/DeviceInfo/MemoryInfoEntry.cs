using System;
using System.Management;
using System.Threading.Tasks;

namespace IXRIVIA.DeviceInfo;

/// <summary>
///     Represents an entry in device information regarding a device's memory stick.
/// </summary>
internal class MemoryInfoEntry : AbstractDeviceInfoEntry {
    /// <summary>
    ///     Creates a new instance of <see cref="MemoryInfoEntry" />.
    /// </summary>
    /// <param name="memory">
    ///     An entry in a <see cref="ManagementObject" /> collection representative of memory information.
    /// </param>
    public MemoryInfoEntry(ManagementObject memory) {
        // All values are copied here, so the ManagementObject can be disposed right after
        // construction.
        Capacity = memory.GetManagementObjectEntryOrDefault("Capacity", 0UL);
        Location = memory.GetManagementObjectEntryOrDefault<string>("DeviceLocator");
        // The FormFactor code is read as a ushort, checked against MemoryFormFactor, and undefined
        // codes map to 0. This keeps the string a named member rather than a number.
        var rawMemoryFormFactor =
            memory.GetManagementObjectEntryOrDefault<ushort>("FormFactor", 0);
        var memoryFormFactor = (MemoryFormFactor)(Enum.IsDefined(typeof(MemoryFormFactor), rawMemoryFormFactor)
            ? rawMemoryFormFactor
            : 0);
        FormFactor = memoryFormFactor.ToString();
        Manufacturer = memory.GetManagementObjectEntryOrDefault<string>("Manufacturer");
        PartNumber = memory.GetManagementObjectEntryOrDefault<string>("PartNumber");
        SerialNumber = memory.GetManagementObjectEntryOrDefault<string>("SerialNumber");
        Speed = memory.GetManagementObjectEntryOrDefault("Speed", 0U);
    }

    /// <summary>
    ///     The last time the memory information was updated.
    /// </summary>
    public DateTime LastUpdated { get; } = DateTime.UtcNow;

    /// <summary>
    ///     The capacity of the device memory.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>Capacity</c> in <c>Win32_PhysicalMemory</c>.
    /// </remarks>
    public ulong Capacity { get; }
    /// <summary>
    ///     The slot location of the device memory.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>DeviceLocator</c> in <c>Win32_PhysicalMemory</c>.
    /// </remarks>
    public string Location { get; }
    /// <summary>
    ///     The form factor of the device memory.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>FormFactor</c> in <c>Win32_PhysicalMemory</c>.
    /// </remarks>
    public string FormFactor { get; }
    /// <summary>
    ///     The manufacturer of the device memory.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>Manufacturer</c> in <c>Win32_PhysicalMemory</c>.
    /// </remarks>
    public string Manufacturer { get; }
    /// <summary>
    ///     The part number of the device memory.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>PartNumber</c> in <c>Win32_PhysicalMemory</c>.
    /// </remarks>
    public string PartNumber { get; }
    /// <summary>
    ///     The serial number of the device memory.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>SerialNumber</c> in <c>Win32_PhysicalMemory</c>.
    /// </remarks>
    public string SerialNumber { get; }
    /// <summary>
    ///     The speed of the device memory.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>Speed</c> in <c>Win32_PhysicalMemory</c>.
    /// </remarks>
    public uint Speed { get; }

    /// <summary>
    ///     Updates the information on device memory.
    /// </summary>
    public override Task Update() {
        // There is nothing to refresh; the parent collection builds new entries instead.
        return Task.CompletedTask;
    }
}
