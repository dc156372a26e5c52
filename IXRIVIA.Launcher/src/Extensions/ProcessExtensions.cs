/*
 * Adds two helpers to Process for watching a process's health. One checks whether the main window
 * still handles messages. The other finds the process's largest window, renders it through
 * Win32Native and returns a copy scaled to a quarter of each side.
 */
using System.Diagnostics;
using System.Drawing;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using IXRIVIA.Native;

namespace IXRIVIA.Extensions
{
    static class ProcessExtensions
    {
        /// <summary>
        /// WM_NULL does nothing in the target window, so only its ability to pump messages is
        /// tested. SMTO_ABORTIFHUNG returns at once for a window the system already treats as hung.
        /// </summary>
        private const int WM_NULL = 0x0000, SMTO_ABORTIFHUNG = 0x0002;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, int flags, int timeout, out IntPtr result);

        /// <summary>
        /// Whether the process's main window answers within 5 seconds; a process without a main
        /// window counts as responding. The same test as .NET Framework's Process.Responding, which
        /// Mono does not implement (it always answers false there).
        /// </summary>
        public static bool IsResponding(this Process proc)
        {
            var mainWindow = proc.MainWindowHandle;
            // SendMessageTimeout returns zero on timeout or failure, so a non-zero result means
            // the message was handled within 5000 ms.
            return mainWindow == IntPtr.Zero || SendMessageTimeout(mainWindow, WM_NULL, IntPtr.Zero, IntPtr.Zero, SMTO_ABORTIFHUNG, 5000, out _) != IntPtr.Zero;
        }

        public static Bitmap ScreenshotMainWindow(this Process proc)
        {
            // Every window of the process's threads is measured and the largest by area wins. For
            // example, a 1920x1080 window (2,073,600) beats a 300x200 splash (60,000). OrderBy is
            // stable, so on a tie the window enumerated later is taken.
            var mainHandle = Win32Native.EnumerateProcessWindowHandles(proc.Id)
                .Select((IntPtr handle) =>
                {
                    Win32Native.GetWindowRect(handle, out var rect);
                    return new { handle, size = rect.Width * rect.Height };
                })
                .OrderBy((item) => item.size)
                .LastOrDefault()?.handle;

            // If the process has no windows, null is returned instead of a bitmap.
            if (!mainHandle.HasValue)
                return null;

            using (var fullSize = Win32Native.PrintWindow(mainHandle.Value))
            {
                // Integer division quarters each side, so a 1920x1080 capture becomes 480x270. The
                // full-size capture is disposed when the using block ends, and the caller owns the
                // scaled bitmap.
                var scaled = new Bitmap(fullSize.Width / 4, fullSize.Height / 4);
                using (var gfx = Graphics.FromImage(scaled))
                {
                    gfx.DrawImage(fullSize, 0, 0, fullSize.Width / 4, fullSize.Height / 4);
                }

                return scaled;
            }
        }
    }
}
