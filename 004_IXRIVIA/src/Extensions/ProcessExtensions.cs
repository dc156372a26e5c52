using System.Diagnostics;
using System.Drawing;
using System;
using System.Linq;
using IXRIVIA.Native;

namespace IXRIVIA.Extensions
{
    static class ProcessExtensions
    {
        public static Bitmap ScreenshotMainWindow(this Process proc)
        {
            // The largest window is picked by area. Ties are broken by enumeration order, because
            // LastOrDefault takes the last window of equal size.
            var mainHandle = Win32Native.EnumerateProcessWindowHandles(proc.Id)
                .Select((IntPtr handle) =>
                {
                    Win32Native.GetWindowRect(handle, out var rect);
                    return new { handle, size = rect.Width * rect.Height };
                })
                .OrderBy((item) => item.size)
                .LastOrDefault()?.handle;

            if (!mainHandle.HasValue)
                return null;

            using (var fullSize = Win32Native.PrintWindow(mainHandle.Value))
            {
                // The copy is a quarter of the full size in each dimension. For example, a
                // 1920×1080 window gives a 480×270 bitmap. The caller owns the returned bitmap and
                // must dispose it.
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
