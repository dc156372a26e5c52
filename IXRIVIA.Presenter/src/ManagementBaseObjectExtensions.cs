using System.Management;

namespace IXRIVIA
{
    internal static class ManagementBaseObjectExtensions
    {
        public static T GetManagementObjectEntryOrDefault<T>(this ManagementBaseObject obj, string key, T defaultValue = default)
        {
            try
            {
                var outcome = (T)obj[key];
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
