/*
 * Restarts the local Windows machine through Win32 calls. RestartSystem opens the current process
 * token and enables the shutdown privilege, which InitiateSystemShutdown requires. It then
 * requests a reboot that forces applications to close. The outer class only holds the nested
 * plugin class.
 */
using Serilog;
using System;
using System.Runtime.InteropServices;

namespace TelvoVio.Plugins.PowerProvider
{
    class WindowsPowerProvider
    {
        public class WindowsPlatformPowerProvider : Core.IRasPlugin, IPowerProvider
        {
            internal const int SE_PRIVILEGE_ENABLED = 0x00000002;
            internal const int TOKEN_QUERY = 0x00000008;
            internal const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
            internal const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";

            internal const int EWX_LOGOFF = 0x00000000;
            internal const int EWX_SHUTDOWN = 0x00000001;
            internal const int EWX_REBOOT = 0x00000002;
            internal const int EWX_FORCE = 0x00000004;
            internal const int EWX_POWEROFF = 0x00000008;
            internal const int EWX_FORCEIFHUNG = 0x00000010;

            /// <summary>
            /// Mirrors TOKEN_PRIVILEGES holding exactly one LUID_AND_ATTRIBUTES entry. Pack = 1
            /// keeps the fields contiguous as in the native layout, and Count must stay 1 to match
            /// it.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            internal struct TokPriv1Luid
            {
                public int Count;
                public long Luid;
                public int Attr;
            }

            [DllImport("kernel32.dll", ExactSpelling = true)]
            internal static extern IntPtr GetCurrentProcess();

            [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
            internal static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);

            [DllImport("advapi32.dll", SetLastError = true)]
            internal static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);

            [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
            internal static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall,
                                                              ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);

            [DllImport("advapi32.dll")]
            private static extern bool InitiateSystemShutdown([MarshalAs(UnmanagedType.LPStr)] string lpMachinename, [MarshalAs(UnmanagedType.LPStr)] string lpMessage, int dwTimeout, bool bForceAppsClosed, bool bRebootAfterShutdown);

            public string Name => "WindowsPowerProvider";

            public Version Version => new Version(1, 0, 0, 0);

            public System.Collections.Generic.IEnumerable<Delegate> QueryInvocableMethods()
            {
                // RestartSystem is the only method exposed to callers.
                return new[]
                {
                    new Action<int>(this.RestartSystem)
                };
            }

            public void RestartSystem(int timeoutSeconds = 0)
            {
                IntPtr currentProcess = GetCurrentProcess();
                IntPtr tokenHandle = IntPtr.Zero;
                // The token handle needs both query and adjust-privileges access for
                // AdjustTokenPrivileges.
                const int accessFlag = TOKEN_QUERY | TOKEN_ADJUST_PRIVILEGES;
                OpenProcessToken(currentProcess, accessFlag, ref tokenHandle);
                var tokenPrivileges = new TokPriv1Luid();
                tokenPrivileges.Count = 1;
                tokenPrivileges.Luid = 0;
                tokenPrivileges.Attr = SE_PRIVILEGE_ENABLED;
                // A null system name looks the privilege up on the local machine. The LUID is
                // written straight into the struct passed on the next line.
                LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tokenPrivileges.Luid);
                // Passing false for disable-all enables just the listed privilege. The zero buffer
                // length and null pointers mean the previous state is not returned.
                AdjustTokenPrivileges(tokenHandle, false, ref tokenPrivileges, 0, IntPtr.Zero, IntPtr.Zero);
                // The null machine name targets the local computer. The two true flags force open
                // applications to close and reboot the machine instead of leaving it off.
                // timeoutSeconds sets how long before shutdown begins.
                InitiateSystemShutdown(null, null, timeoutSeconds, true, true);
            }

        }
    }
}
