/*
 * Root of the device-info tree. Each property is a child entry created once with the root, and the
 * base Serialize nests their output under lowercased keys such as operatingSystem or cpus. Update
 * refreshes the children one after another, and each child decides whether its cached data is
 * stale.
 */
using System.Threading.Tasks;

namespace IXRIVIA.DeviceInfo
{
    internal class DeviceRootInfoEntry : AbstractDeviceInfoEntry
    {
        public OperatingSystemInfoEntry OperatingSystem { get; } = new();
        public SystemServiceCollectionInfoEntry Services { get; } = new();
        public NetworkInfoEntry Network { get; } = new();
        public DisplayInfoEntry Display { get; } = new();
        public ComputerInfoEntry Computer { get; } = new();
        public CpuCollectionInfoEntry Cpus { get; } = new();
        public MemoryCollectionInfoEntry Memory { get; } = new();
        public DiskCollectionInfoEntry Disks { get; } = new();
        public SerialNumbersInfoEntry SerialNumbers { get; } = new();
        public RmmCollectionInfoEntry Rmm { get; } = new();

        /// <summary>
        /// The children are awaited in sequence, so an exception from one stops the refresh of all
        /// the children after it.
        /// </summary>
        public override async Task Update()
        {
            await OperatingSystem.Update();
            await Services.Update();
            await Network.Update();
            await Display.Update();
            await Computer.Update();
            await Cpus.Update();
            await Memory.Update();
            await Disks.Update();
            await SerialNumbers.Update();
            await Rmm.Update();
        }
    }
}
