/*
 * A process-wide singleton that changes the display mode through the Win32 ChangeDisplaySettingsW
 * call. SetScreenResolution parses the orientation, reads the current mode, returns early when all
 * five values already match, and otherwise writes the new values, marks them in dmFields and
 * applies them. Every failure is logged and reported as false, never thrown.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using IXRIVIA.Core.Models;
using IXRIVIA.Helpers;
using DisplayNative = IXRIVIA.DeviceInfo.Native.Win32Native;

namespace IXRIVIA.CEF
{
    /// <summary>
    /// Page object for the host machine's display settings.
    /// </summary>
    internal class Host
    {
        /// <summary>
        /// DEVMODE field flags: each one tells ChangeDisplaySettings to apply the matching field.
        /// </summary>
        private const int DM_DISPLAYORIENTATION = 0x00000080;
        private const int DM_BITSPERPEL = 0x00040000;
        private const int DM_PELSWIDTH = 0x00080000;
        private const int DM_PELSHEIGHT = 0x00100000;
        private const int DM_DISPLAYFREQUENCY = 0x00400000;
        /// <summary>
        /// Applies the mode now and also stores it in the registry, so it stays after a restart.
        /// </summary>
        private const int CDS_UPDATEREGISTRY = 0x01;
        private const int DISP_CHANGE_SUCCESSFUL = 0;

        private static readonly Host _instance = new Host();

        private readonly ILogger _logger = LogManager.Factory.CreateLogger<Host>();

        public static Host Instance => _instance;

        private Host()
        {
        }

        /// <summary>
        /// Sets the primary display's mode; a mode that is already set is left alone. The orientation is a
        /// <see cref="ScreenOrientation"/> name.
        /// </summary>
        public bool SetScreenResolution(int width, int height, int frequency, int bitsPerPixel, string orientation)
        {
            // The match ignores case; Enum.TryParse also accepts a number, even one that is not a
            // defined member.
            if (!Enum.TryParse<ScreenOrientation>(orientation, true, out var screenOrientation))
            {
                _logger.LogWarning($"SetScreenResolution; unknown orientation `{orientation}`");
                return false;
            }

            if (!DisplayNative.DEVMODE.GetAdapterCurrentSettings(null, out var devMode))
            {
                _logger.LogWarning("SetScreenResolution; current display settings are not available");
                return false;
            }

            // All five values must match to skip the change; a different refresh rate alone still
            // applies the whole mode.
            if (devMode.dmPelsWidth == width && devMode.dmPelsHeight == height && devMode.dmDisplayFrequency == frequency
                && devMode.dmBitsPerPel == bitsPerPixel && devMode.dmDisplayOrientation == (int)screenOrientation)
            {
                return true;
            }

            _logger.LogInformation($"changing display from {devMode.dmPelsWidth}x{devMode.dmPelsHeight}@{devMode.dmDisplayFrequency}Hz/{devMode.dmBitsPerPel}bpp ({(ScreenOrientation)devMode.dmDisplayOrientation}) to {width}x{height}@{frequency}Hz/{bitsPerPixel}bpp ({screenOrientation})");

            devMode.dmPelsWidth = width;
            devMode.dmPelsHeight = height;
            devMode.dmDisplayFrequency = frequency;
            devMode.dmBitsPerPel = bitsPerPixel;
            devMode.dmDisplayOrientation = (int)screenOrientation;
            // Only the flagged fields are applied; the rest of the current DEVMODE is passed as
            // read.
            devMode.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY | DM_BITSPERPEL | DM_DISPLAYORIENTATION;

            var result = ChangeDisplaySettings(ref devMode, CDS_UPDATEREGISTRY);
            if (result != DISP_CHANGE_SUCCESSFUL)
            {
                // The Win32 DISP_CHANGE code is logged as a number and the caller only sees false.
                _logger.LogWarning($"ChangeDisplaySettings failed with {result}");
                return false;
            }

            return true;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "ChangeDisplaySettingsW")]
        private static extern int ChangeDisplaySettings(ref DisplayNative.DEVMODE devMode, int flags);
    }
}
