/*
 * Gives callers a writable key into any local user's HKEY_USERS branch, whether or not that user
 * is logged on. OperateOnUserRegistry resolves the account name to a SID and first tries the
 * branch that is already loaded. Otherwise it looks up the profile directory in ProfileList and
 * loads that profile's ntuser.dat under the SID with RegLoadKey. It then runs the caller's action,
 * disposes the key, and unloads only a hive it loaded itself. Before the first load or unload, the
 * restore and backup privileges are enabled on the process token, and a static flag keeps this
 * from happening more than once per process.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

using Microsoft.Win32;

namespace IXRIVIA.Uninstall.Helpers
{
    internal class RegistryLoader
    {
        // --- privilege constants ---
        private const int TOKEN_ADJUST_PRIVILEGES = 32;
        /// <summary>
        /// Combined with TOKEN_ADJUST_PRIVILEGES, this gives an access mask of 40 for
        /// OpenProcessToken.
        /// </summary>
        private const int TOKEN_QUERY = 8;
        private const int SE_PRIVILEGE_ENABLED = 2;
        private const string SE_RESTORE_NAME = "SeRestorePrivilege";
        private const string SE_BACKUP_NAME = "SeBackupPrivilege";

        // --- win32 structs/imports ---
        public struct LUID
        {
            public int LowPart;
            public int HighPart;
        }

        /// <summary>
        /// Holds exactly one LUID and its attributes inline, so PrivilegeCount is always set to 1
        /// and each privilege needs its own adjustment call.
        /// </summary>
        public struct TOKEN_PRIVILEGES
        {
            public int PrivilegeCount;
            public RegistryLoader.LUID Luid;
            public int Attributes;
        }

        /// <summary>
        /// The predefined HKEY_USERS handle value, passed directly to RegLoadKey and RegUnLoadKey
        /// in place of a managed RegistryKey.
        /// </summary>
        private const uint HKEY_USERS = 0x80000003;

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int OpenProcessToken(IntPtr ProcessHandle, int DesiredAccess, ref IntPtr tokenhandle);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int LookupPrivilegeValue(string? lpsystemname, string? lpname, [MarshalAs(UnmanagedType.Struct)] ref LUID lpLuid);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern int AdjustTokenPrivileges(IntPtr tokenhandle, int disableprivs, [MarshalAs(UnmanagedType.Struct)] ref RegistryLoader.TOKEN_PRIVILEGES Newstate, int bufferlength, IntPtr PreviousState, IntPtr Returnlength);

        /// <summary>
        /// RegLoadKey and RegUnLoadKey return the Win32 error code directly, so callers test the
        /// return value rather than the last error.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int RegLoadKey(uint hKey, string lpSubKey, string lpFile);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int RegUnLoadKey(uint hKey, string lpSubKey);

        // user-registry hives need SeRestore/SeBackup to load and unload outside winlogon
        private static bool _gotPrivileges = false;
        /// <summary>
        /// Enables SeRestorePrivilege and SeBackupPrivilege on the current process token. No result
        /// is checked: the flag is set after one attempt, and a privilege the process lacks
        /// surfaces later as a RegLoadKey error.
        /// </summary>
        private static void GetPrivileges()
        {
            IntPtr token = IntPtr.Zero;
            RegistryLoader.TOKEN_PRIVILEGES restorePrivilegeState = new();
            RegistryLoader.TOKEN_PRIVILEGES backupPrivilegeState = new();
            RegistryLoader.LUID restoreLuid = new();
            RegistryLoader.LUID backupLuid = new();

            // A null system name looks up the privilege's LUID on the local machine.
            LookupPrivilegeValue(null, RegistryLoader.SE_RESTORE_NAME, ref restoreLuid);
            restorePrivilegeState.PrivilegeCount = 1;
            restorePrivilegeState.Attributes = RegistryLoader.SE_PRIVILEGE_ENABLED;
            restorePrivilegeState.Luid = restoreLuid;

            LookupPrivilegeValue(null, RegistryLoader.SE_BACKUP_NAME, ref backupLuid);
            backupPrivilegeState.PrivilegeCount = 1;
            backupPrivilegeState.Attributes = RegistryLoader.SE_PRIVILEGE_ENABLED;
            backupPrivilegeState.Luid = backupLuid;

            OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref token);
            // A null previous-state pointer means the earlier privilege state is not captured, so
            // the privileges stay enabled for the rest of the process.
            AdjustTokenPrivileges(token, 0, ref restorePrivilegeState, 1024, IntPtr.Zero, IntPtr.Zero);
            AdjustTokenPrivileges(token, 0, ref backupPrivilegeState, 1024, IntPtr.Zero, IntPtr.Zero);
            _gotPrivileges = true;
        }

        // resolves a local username to its SID string, or null if that account can't be resolved
        public static string? GetUserSID(string userName)
        {
            try
            {
                // Translate throws for a name it cannot map, and the catch turns that and any
                // other failure into null.
                return ((SecurityIdentifier)new NTAccount(userName).Translate(typeof(SecurityIdentifier))).ToString();
            }
            catch
            {
                return null;
            }
        }

        // finds a user's profile directory from the registry, regardless of login state
        public static string? GetUserProfilePath(string userSID)
        {
            // The SID string becomes the final key segment, for example
            // ProfileList\S-1-5-21-…-1001.
            string key = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + userSID;
            // Returns null when the key is missing or the value is not a string. GetValue expands
            // environment variables in the value by default, so the result can be combined with a
            // file name directly.
            return (Registry.LocalMachine.OpenSubKey(key)?.GetValue("ProfileImagePath") as string);
        }

        private static void LoadHive(string file, string hiveSubKey)
        {
            if (!_gotPrivileges)
            {
                GetPrivileges();
            }

            // Mounting the hive under the SID puts it at the same HKEY_USERS path a logged-on
            // user's hive would have, so the reopen in OperateOnUserRegistry finds it.
            int error = RegLoadKey(HKEY_USERS, hiveSubKey, file);
            if (error != 0)
            {
                throw new Win32Exception(error);
            }
        }

        private static void UnloadHive(string hiveSubKey)
        {
            if (!_gotPrivileges)
            {
                GetPrivileges();
            }

            // The result is ignored, and OperateOnUserRegistry swallows any exception from here as
            // well.
            RegUnLoadKey(HKEY_USERS, hiveSubKey);
        }

        // operates on ANY user's hive -- loading ntuser.dat from their profile if they
        // aren't currently logged in -- and hands action the writable key directly.
        public static void OperateOnUserRegistry(string userName, Action<RegistryKey> action)
        {
            string? sid = RegistryLoader.GetUserSID(userName)
                ?? throw new Exception("cannot resolve SID for user " + userName);

            RegistryKey? key = null;
            bool loadedHive = false;

            try
            {
                // Opened writable. This returns null when the user's hive is not currently loaded,
                // which leads to the load path below.
                key = Registry.Users.OpenSubKey(sid, true);
                if (key == null)
                {
                    string? profilePath = RegistryLoader.GetUserProfilePath(sid)
                        ?? throw new Exception("cannot find profile path for user " + userName);

                    string hiveFile = Path.Combine(profilePath, "ntuser.dat");
                    if (!File.Exists(hiveFile))
                    {
                        throw new FileNotFoundException("user registry hive not found at " + hiveFile);
                    }

                    RegistryLoader.LoadHive(hiveFile, sid);
                    // Set before reopening the key, so the finally block unloads the hive even if
                    // reopening fails.
                    loadedHive = true;
                    key = Registry.Users.OpenSubKey(sid, true);
                }

                // Covers both cases: the key was still missing after a successful load, or the
                // load path was not needed but the key was somehow null.
                if (key == null)
                {
                    throw new Exception("failed to load user registry hive");
                }

                // A null action is allowed; the hive is still loaded and unloaded.
                action?.Invoke(key);
            }
            finally
            {
                // Disposing first releases this handle into the hive before any unload is
                // attempted.
                key?.Dispose();
                if (loadedHive)
                {
                    try
                    {
                        // Errors from unloading are swallowed, so they never replace an exception
                        // thrown by the action.
                        RegistryLoader.UnloadHive(sid);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
