namespace IXRIVIA.DeviceInfo
{
    /// <summary>
    /// The processor architecture codes of <c>Architecture</c> in <c>Win32_Processor</c>; ushort-backed
    /// like the WMI value. Codes WMI does not define are shown as Unknown.
    /// </summary>
    internal enum CpuArchitecture : ushort
    {
        x86 = 0,
        MIPS = 1,
        Alpha = 2,
        PowerPC = 3,
        ARM = 5,
        ia64 = 6,
        x64 = 9,
        ARM64 = 12,
        Unknown = ushort.MaxValue,
    }
}
