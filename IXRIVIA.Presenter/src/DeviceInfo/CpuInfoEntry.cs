/*
 * Snapshot of one processor, copied from a WMI object in the constructor. Update has nothing to
 * refresh, so the values stay fixed until the collection builds a new entry.
 */
using System;
using System.Management;
using System.Threading.Tasks;

namespace IXRIVIA.DeviceInfo
{
    internal class CpuInfoEntry : AbstractDeviceInfoEntry
    {
        /// <summary>
        /// Holds the construction time, which is when the values were read.
        /// </summary>
        public DateTime LastUpdated { get; } = DateTime.UtcNow;

        public CpuInfoEntry(ManagementObject cpu)
        {
            Id = cpu.GetManagementObjectEntryOrDefault<string>("DeviceId", null);
            Name = cpu.GetManagementObjectEntryOrDefault<string>("Name", null);
            Description = cpu.GetManagementObjectEntryOrDefault<string>("Caption", null);
            {
                ushort arch = cpu.GetManagementObjectEntryOrDefault<ushort>("Architecture", 0);
                // An architecture code not defined in CpuArchitecture is cast from ushort.MaxValue
                // instead. ToString then gives that member's name if one has the value 65535, and
                // otherwise the number.
                CpuArchitecture cpuArch = (CpuArchitecture)(System.Enum.IsDefined(typeof(CpuArchitecture), arch) ? arch : ushort.MaxValue);
                Architecture = cpuArch.ToString();
            }
            Manufacturer = cpu.GetManagementObjectEntryOrDefault<string>("Manufacturer", null);
            // The core and logical processor counts are 0 when WMI does not provide them.
            NumberCores = cpu.GetManagementObjectEntryOrDefault<uint>("NumberOfCores", 0);
            NumberLogicalProcessors = cpu.GetManagementObjectEntryOrDefault<uint>("NumberOfLogicalProcessors", 0);
            SerialNumber = cpu.GetManagementObjectEntryOrDefault<string>("SerialNumber", null);
        }

        public override Task Update()
        {
            return Task.CompletedTask;
        }

        public string Id { get; }
        public string Name { get; }
        public string Description { get; }
        public string Architecture { get; }
        public string Manufacturer { get; }
        public uint NumberCores { get; }
        public uint NumberLogicalProcessors { get; }
        public string SerialNumber { get; }
    }
}
