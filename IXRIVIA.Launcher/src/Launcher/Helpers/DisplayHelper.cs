using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace IXRIVIA.Launcher.Helpers
{
    /// <summary>
    /// The display settings the signage needs and captures of the primary screen.
    /// </summary>
    internal class DisplayHelper
    {
        private const string DesktopKey = @"Control Panel\Desktop";

        [DllImport("kernel32.dll")]
        private static extern bool BaseFlushAppcompatCache();

        private readonly ILogger _logger;

        public DisplayHelper(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<DisplayHelper>();
        }

        /// <summary>
        /// Sets the user's screen DPI (it applies from the next sign-in); changed tells whether it
        /// differed. False when it could not be set.
        /// </summary>
        public bool SetScreenDPI(int dpi, out bool changed)
        {
            changed = false;

            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(DesktopKey))
                {
                    var current = key.GetValue("LogPixels") as int?;
                    if (current == dpi)
                    {
                        return true;
                    }

                    key.SetValue("Win8DpiScaling", 1, RegistryValueKind.DWord);
                    key.SetValue("LogPixels", dpi, RegistryValueKind.DWord);
                    changed = true;
                    _logger.LogInformation($"screen DPI changed from {current?.ToString() ?? "<unset>"} to {dpi}");
                    return true;
                }
            }
            catch (Exception exc)
            {
                _logger.LogWarning($"failed to set screen DPI; [{exc.GetType().Name}]: {exc.Message}");
                return false;
            }
        }

        /// <summary>
        /// Empties the application compatibility cache, so programs pick up the new DPI.
        /// </summary>
        public bool FlushAppcompatCache()
        {
            try
            {
                return BaseFlushAppcompatCache();
            }
            catch (Exception exc)
            {
                _logger.LogWarning($"failed to flush the appcompat cache; [{exc.GetType().Name}]: {exc.Message}");
                return false;
            }
        }

        /// <summary>
        /// A 24 bits-per-pixel capture of the primary screen at a quarter of its size in each
        /// dimension; the caller disposes it.
        /// </summary>
        public Bitmap ScreenshotPrimaryScreen()
        {
            var bounds = Screen.PrimaryScreen.Bounds;

            using (var fullSize = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format24bppRgb))
            {
                using (var gfx = Graphics.FromImage(fullSize))
                {
                    gfx.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                }

                var scaled = new Bitmap(Math.Max(1, bounds.Width / 4), Math.Max(1, bounds.Height / 4), PixelFormat.Format24bppRgb);
                using (var gfx = Graphics.FromImage(scaled))
                {
                    gfx.DrawImage(fullSize, 0, 0, scaled.Width, scaled.Height);
                }

                return scaled;
            }
        }
    }
}
