/*
 * Drive kinds backed by uint, so raw unsigned codes cast directly; zero is Unknown.
 */
namespace IXRIVIA.DeviceInfo
{
    internal enum DriveType : uint
    {
        Unknown = 0,
        NoRootDirectory = 1,
        RemovableDisk = 2,
        LocalDisk = 3,
        NetworkDrive = 4,
        CompactDisc = 5,
        RAMDisk = 6,
    }
}
