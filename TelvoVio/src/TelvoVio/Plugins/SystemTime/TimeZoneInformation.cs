using System.Runtime.InteropServices;
using SYSTEMTIME = TelvoVio.Plugins.SystemTime.SystemTimeProvider.SYSTEMTIME;

namespace TelvoVio.Plugins.SystemTime
{
    /// <summary>
    /// The Win32 TIME_ZONE_INFORMATION structure that SetTimeZoneInformation takes. Biases are in
    /// minutes, UTC = local time + bias.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct TimeZoneInformation
    {
        public int Bias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string StandardName;
        public SYSTEMTIME StandardDate;
        public int StandardBias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DaylightName;
        public SYSTEMTIME DaylightDate;
        public int DaylightBias;
    }

    /// <summary>
    /// The Win32 DYNAMIC_TIME_ZONE_INFORMATION structure that SetDynamicTimeZoneInformation takes:
    /// TIME_ZONE_INFORMATION followed by the registry key name of the zone.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DynamicTimeZoneInformation
    {
        public int Bias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string StandardName;
        public SYSTEMTIME StandardDate;
        public int StandardBias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DaylightName;
        public SYSTEMTIME DaylightDate;
        public int DaylightBias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string TimeZoneKeyName;
        [MarshalAs(UnmanagedType.U1)]
        public bool DynamicDaylightTimeDisabled;
    }
}
