/*
 * Reads a property from a WMI management object and returns the default when the value is null or
 * when the lookup or cast throws.
 */
using System.Management;

namespace IXRIVIA
{
    internal static class ManagementBaseObjectExtensions
    {
        public static T GetManagementObjectEntryOrDefault<T>(this ManagementBaseObject managementObject, string key, T defaultValue = default)
        {
            try
            {
                // Unboxing must match T exactly: a UInt32 value read as long throws here and
                // yields the default.
                var outcome = (T)managementObject[key];
                if (outcome == null)
                {
                    return defaultValue;
                }

                return outcome;
            }
            catch
            {
                return defaultValue;
            }
        }
    }
}
