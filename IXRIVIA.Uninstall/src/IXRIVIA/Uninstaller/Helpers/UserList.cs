/*
 * Builds two lowercased name lists: local accounts read through the WinNT directory provider, and
 * users with a session read through the Terminal Services API. Each method catches every
 * exception, logs a warning, and returns the list as built up to the failure. Native buffers
 * returned by the session API are freed with WTSFreeMemory as soon as they have been read.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;

using Microsoft.Extensions.Logging;

using IXRIVIA.Installer.Helpers;

namespace IXRIVIA.Uninstaller.Helpers
{
    /// <summary>
    /// Local account names and the names signed in to a session, all lowercased. A lookup that
    /// fails is logged and answers what it found so far (empty when nothing).
    /// </summary>
    internal static class UserList
    {
        private static readonly ILogger _logger = LogManager.Factory.CreateLogger(typeof(UserList).FullName);

        /// <summary>
        /// Passed as the information class to WTSQuerySessionInformation to get a session's user
        /// name.
        /// </summary>
        private const int WTSUserName = 5;

        /// <summary>
        /// Laid out like the native session record, so entries can be read one by one from the
        /// returned array. The station name is kept as a pointer and never read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WTS_SESSION_INFO
        {
            public int SessionId;
            public IntPtr WinStationName;
            public int State;
        }

        [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessionsW", ExactSpelling = true, SetLastError = true)]
        private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessionInfo, out int count);

        [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", ExactSpelling = true, SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);

        /// <summary>
        /// The local machine's user accounts, from the WinNT directory provider.
        /// </summary>
        public static List<string> GetLocalUserList()
        {
            var users = new List<string>();
            try
            {
                // Binds to this computer's directory object. Its children include objects other
                // than users, which is why the schema class is tested below.
                using var machine = new DirectoryEntry("WinNT://" + Environment.MachineName + ",computer");
                foreach (DirectoryEntry child in machine.Children)
                {
                    // Each child entry is disposed once it has been checked.
                    using (child)
                    {
                        if (string.Equals(child.SchemaClassName, "User", StringComparison.OrdinalIgnoreCase))
                        {
                            // Lowercased with the current culture so that later comparisons ignore
                            // case.
                            users.Add(child.Name.ToLower());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning($"failed to list local users; [{e.GetType().Name}]: {e.Message}");
            }
            return users;
        }

        /// <summary>
        /// The user names of the sessions on this machine (console and remote), each named once.
        /// </summary>
        public static List<string> GetLoggedOnUsers()
        {
            var users = new List<string>();
            try
            {
                // IntPtr.Zero names the local server, reserved must be 0, and version must be 1. A
                // failure throws here and is logged by the catch below, which leaves the list
                // empty.
                if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var sessions, out var count))
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                try
                {
                    var size = Marshal.SizeOf<WTS_SESSION_INFO>();
                    for (var i = 0; i < count; i++)
                    {
                        // Entries sit back to back, so entry i starts at i times the struct size.
                        // With 64-bit pointers the size is 24, so entry 2 starts 48 bytes in.
                        var session = Marshal.PtrToStructure<WTS_SESSION_INFO>(sessions + i * size);
                        // Sessions whose query fails are skipped. A session with no signed-in user
                        // yields an empty name, which is skipped below.
                        if (WTSQuerySessionInformation(IntPtr.Zero, session.SessionId, WTSUserName, out var buffer, out _))
                        {
                            var name = Marshal.PtrToStringUni(buffer);
                            // The native buffer is freed right after its string has been copied.
                            WTSFreeMemory(buffer);
                            // A user signed in to two sessions is listed only once.
                            if (!string.IsNullOrEmpty(name) && !users.Contains(name.ToLower()))
                            {
                                users.Add(name.ToLower());
                            }
                        }
                    }
                }
                finally
                {
                    // The session array is freed even when reading an entry throws.
                    WTSFreeMemory(sessions);
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning($"failed to list logged-on users; [{e.GetType().Name}]: {e.Message}");
            }
            return users;
        }
    }
}
