using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace TelvoVio.Plugins.SystemTime
{
    /// <summary>
    /// Enables or disables one privilege (e.g. SeTimeZonePrivilege) on this process's token.
    /// </summary>
    public static class TokenPrivilegesAccess
    {
        private const int TOKEN_QUERY = 0x00000008;
        private const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        private const int SE_PRIVILEGE_ENABLED = 0x00000002;

        /// <summary>
        /// TOKEN_PRIVILEGES holding exactly one LUID and attribute pair.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TokPriv1Luid
        {
            public int Count;
            public long Luid;
            public int Attr;
        }

        [DllImport("kernel32.dll", ExactSpelling = true)]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);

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
