/*
 * Wraps the user32 calls needed to list a process's windows, measure them and render one into a
 * bitmap. ProcessExtensions.ScreenshotMainWindow combines these to capture a process's largest
 * window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace IXRIVIA.Native
{
	/// <summary>
	/// Four ints in sequential layout, matching the Win32 RECT that GetWindowRect fills. Width and
	/// Height are derived: Left 100 and Right 1380 give a Width of 1280.
	/// </summary>
	public struct RECT
	{
		public int Left { get; set; }
		public int Top { get; set; }
		public int Right { get; set; }
		public int Bottom { get; set; }
		public int Width => Right - Left;
		public int Height => Bottom - Top;
	}

    public class Win32Native
    {
        public delegate bool EnumThreadDelegate(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Only PW_RENDERFULLCONTENT is passed, so the whole window, frame included, is captured
        /// rather than just its client area.
        /// </summary>
        const int PW_CLIENTONLY = 0b0001, PW_RENDERFULLCONTENT = 0b0010;

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        public static extern bool PrintWindow(IntPtr hWnd, IntPtr hdcBlt, int nFlags);

        [DllImport("user32.dll")]
        public static extern bool EnumThreadWindows(int dwThreadId, EnumThreadDelegate lpfn, IntPtr lParam);

        /// <summary>
        /// Sizes a 32-bit ARGB bitmap to the window's rectangle and lends its device context to the
        /// window to paint into. The bitmap is returned whatever PrintWindow reports, and the
        /// caller must dispose it.
        /// </summary>
        public static Bitmap PrintWindow(IntPtr hwnd)
        {
            GetWindowRect(hwnd, out RECT rect);
            var bmp = new Bitmap(rect.Width, rect.Height, PixelFormat.Format32bppArgb);
            var gfxBmp = Graphics.FromImage(bmp);
            var hdcBitmap = gfxBmp.GetHdc();
            PrintWindow(hwnd, hdcBitmap, PW_RENDERFULLCONTENT);
            // The HDC must be released before the Graphics is disposed and before the bitmap is
            // used, because GDI+ cannot draw on a Graphics while its HDC is held.
            gfxBmp.ReleaseHdc(hdcBitmap);
            gfxBmp.Dispose();

            return bmp;
        }

        /// <summary>
        /// Walks every thread of the process, and the callback returns true so that enumeration
        /// continues. EnumThreadWindows is synchronous, so the list is complete when the method
        /// returns.
        /// </summary>
        public static IEnumerable<IntPtr> EnumerateProcessWindowHandles(int processId)
        {
            var handles = new List<IntPtr>();

            foreach (var thread in System.Diagnostics.Process.GetProcessById(processId).Threads)
                EnumThreadWindows((thread as System.Diagnostics.ProcessThread).Id,
                    (hWnd, lParam) => { handles.Add(hWnd); return true; }, IntPtr.Zero);

            return handles;
        }
    }
}
