using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace IXRIVIA.Launcher.Helpers
{
    /// <summary>
    /// The user's shell (Winlogon's Shell value) and the explorer.exe of this session.
    /// </summary>
    internal static class SystemShellHelper
    {
        private const string WinlogonKey = @"Software\Microsoft\Windows NT\CurrentVersion\Winlogon";
        private const int WM_USER = 0x0400;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Makes path, with its arguments, the shell of the current user.
        /// </summary>
        public static void SetUserShell(string path, string arguments)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(WinlogonKey))
            {
                key.SetValue("Shell", $"\"{path}\" {arguments}", RegistryValueKind.String);
            }
        }

        public static bool IsExplorerRunning()
        {
            return ExplorerProcessesOfThisSession().Any();
        }

        public static bool StartExplorer()
        {
            try
            {
                Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Asks the taskbar to close explorer as its own exit menu does, so it is not restarted,
        /// then ends what still runs. True when no explorer of this session is left.
        /// </summary>
        public static bool ExitExplorer()
        {
            try
            {
                var trayWindow = FindWindow("Shell_TrayWnd", null);
                if (trayWindow != IntPtr.Zero)
                {
                    PostMessage(trayWindow, WM_USER + 436, IntPtr.Zero, IntPtr.Zero);
                }

                foreach (var explorer in ExplorerProcessesOfThisSession())
                {
                    using (explorer)
                    {
                        if (!explorer.WaitForExit(5000))
                        {
                            explorer.Kill();
                            explorer.WaitForExit(5000);
                        }
                    }
                }

                return !IsExplorerRunning();
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static Process[] ExplorerProcessesOfThisSession()
        {
            var sessionId = Process.GetCurrentProcess().SessionId;
            return Process.GetProcessesByName("explorer").Where(p => p.SessionId == sessionId).ToArray();
        }
    }
}
