using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TelvoVio.Plugins.SystemTime
{
    // ReSharper disable once UnusedMember.Global
    public class WindowsTimezoneHelper
    {
        // Error code for 'Access Denied'.
        public const int ERROR_ACCESS_DENIED = 5;
        // Error code for 'Application is not signed or does not have a strong name'.
        public const int CORSEC_E_MISSING_STRONGNAME = unchecked((int)0x8013141B);

        /// <summary>
        /// CharSet.Auto marshals the name strings as Unicode on NT-based Windows, matching the wide
        /// entry points.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool SetTimeZoneInformation([In] ref TimeZoneInformation lpTimeZoneInformation);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool SetDynamicTimeZoneInformation([In] ref DynamicTimeZoneInformation lpTimeZoneInformation);

       /// <summary>
        /// Get supported windows timezone ids (Names)
        /// </summary>
        /// <returns>string array of timezone ids</returns>
        // ReSharper disable once UnusedMember.Global
        // ReSharper disable once MemberCanBePrivate.Global
        public static string[] GetAvailableTimezones()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Time Zones"))
            {
                // Subkey names are the Windows zone ids SetTimeZone accepts; a missing key makes
                // this throw.
                return key!.GetSubKeyNames().ToArray();
            }
        }

        /// <summary>
        /// get current windows timezone information
        /// </summary>
        /// <returns>current time zone info</returns>
        // ReSharper disable once UnusedMember.Global
        public static TimeZoneInfo GetCurrentTimezone()
        {
            // Without clearing, TimeZoneInfo.Local keeps returning the zone cached before a
            // change.
            TimeZoneInfo.ClearCachedData();
            return TimeZoneInfo.Local;
        }

        /// <summary>
        /// set windows timezone and throws exception
        /// </summary>
        /// <param name="timezone">timezone Id for example (Egypt Standard Time)</param>
        /// <exception cref="UnauthorizedAccessException">Only when application didn't run as admin</exception>
        // ReSharper disable once UnusedMember.Global
        // ReSharper disable once MemberCanBePrivate.Global
        public static void SetTimeZone(string timezone)
        {
            if (timezone == GetCurrentTimezone().StandardName)
            {
                return;
            }
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Time Zones"))
            {
                // Exact, case-sensitive match; an id with no subkey makes First throw
                // InvalidOperationException.
                var tzName = key!.GetSubKeyNames().Where(s => s == timezone).First();
                var dlt = (string)key.OpenSubKey(tzName)!.GetValue("Dlt")!;
                var std = (string)key.OpenSubKey(tzName)!.GetValue("Std")!;
                var tzi = (byte[])key.OpenSubKey(tzName)!.GetValue("TZI")!;
                var timeZoneInformation = new RegistryTimeZoneInformation(tzi);

                // Enable Privilege SeTimeZonePrivilege
                TokenPrivilegesAccess.EnablePrivilege("SeTimeZonePrivilege");

                bool success;
                int lastError;

                // Major version 6 is Vista, the first with SetDynamicTimeZoneInformation; older
                // systems take the static structure, which has no key name.
                if (Environment.OSVersion.Version.Major < 6) // Older than vista
                {
                    var tzInfo = new TimeZoneInformation
                    {
                        Bias = timeZoneInformation.Bias,
                        DaylightBias = timeZoneInformation.DaylightBias,
                        StandardBias = timeZoneInformation.StandardBias,
                        DaylightDate = timeZoneInformation.DaylightDate,
                        StandardDate = timeZoneInformation.StandardDate,
                        DaylightName = dlt,
                        StandardName = std
                    };

                    success = SetTimeZoneInformation(ref tzInfo);
                }
                else
                {
                    // The key name lets Windows apply that zone's per-year daylight rules from the
                    // registry.
                    var tzInfo = new DynamicTimeZoneInformation
                    {
                        Bias = timeZoneInformation.Bias,
                        DaylightBias = timeZoneInformation.DaylightBias,
                        StandardBias = timeZoneInformation.StandardBias,
                        DaylightDate = timeZoneInformation.DaylightDate,
                        StandardDate = timeZoneInformation.StandardDate,
                        DaylightName = dlt,
                        StandardName = std,
                        TimeZoneKeyName = tzName,
                        DynamicDaylightTimeDisabled = false // Setting this to true will not work on win8, reason: daylight light saving bias won't be adjusted
                    };
                    success = SetDynamicTimeZoneInformation(ref tzInfo);
                }

                // Read straight after the native call and before DisablePrivilege, whose own calls
                // could replace the error code.
                lastError = Marshal.GetLastWin32Error();

                // Disable Privilege SeTimeZonePrivilege
                TokenPrivilegesAccess.DisablePrivilege("SeTimeZonePrivilege");

                // The privilege is already dropped before any of these throws.
                if (!success)
                {
                    switch (lastError)
                    {
                        case ERROR_ACCESS_DENIED:
                            throw new UnauthorizedAccessException("Error: Access denied... Try running application as administrator.");
                        case CORSEC_E_MISSING_STRONGNAME:
                            throw new UnauthorizedAccessException(
                                "Error: Application is not signed ... Right click the project > Signing > Check 'Sign the assembly'.");
                        default:
                            // The HRESULT form wraps the Win32 code, e.g. 87 becomes 0x80070057.
                            throw new System.ComponentModel.Win32Exception(lastError,
                                string.Concat("Win32Error: ", lastError.ToString(), "\nHRESULT: ",
                                    Marshal.GetHRForLastWin32Error().ToString()));
                    }
                }
            }
        }
    }
}
