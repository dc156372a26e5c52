/*
 * Media kinds backed by uint; only the codes 0, 11 and 12 have names.
 */
namespace IXRIVIA.DeviceInfo
{
    internal enum MediaType : uint
    {
        Unknown = 0,
        RemovableMediaOtherThanFloppy = 11,
        FixedHardDisk = 12,
    }
}
