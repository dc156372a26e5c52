using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using static TelvoVio.Plugins.PowerProvider.WindowsPowerProvider.WindowsPlatformPowerProvider;

namespace TelvoVio.Plugins.SystemTime
{
    /// <summary>
    /// Enables or disables one privilege (e.g. SeTimeZonePrivilege) on this process's token, through
    /// the token declarations of the power provider.
    /// </summary>
    public static class TokenPrivilegesAccess
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        public static void EnablePrivilege(string privilege) => SetPrivilege(privilege, SE_PRIVILEGE_ENABLED);

        public static void DisablePrivilege(string privilege) => SetPrivilege(privilege, 0);

        /// <summary>
        /// Throws Win32Exception when the token cannot be opened or the privilege is unknown or
        /// cannot be adjusted.
        /// </summary>
        private static void SetPrivilege(string privilege, int attributes)
        {
            IntPtr token = IntPtr.Zero;
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_QUERY | TOKEN_ADJUST_PRIVILEGES, ref token))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                var tp = new TokPriv1Luid { Count = 1, Luid = 0, Attr = attributes };
                if (!LookupPrivilegeValue(null, privilege, ref tp.Luid))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                if (!AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            finally
            {
                CloseHandle(token);
            }
        }
    }
}
