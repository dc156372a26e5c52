using System;
using System.Linq;
using System.Threading.Tasks;
using IXRIVIA.DeviceInfo.Native;

namespace IXRIVIA.DeviceInfo;

/// <summary>
///     Represents an entry in device information regarding a device monitor.
/// </summary>
internal class MonitorInfoEntry : AbstractDeviceInfoEntry {
    /// <summary>
    ///     Creates a new instance of <see cref="MonitorInfoEntry" />.
    /// </summary>
    /// <param name="currentDisplayMode">
    ///     The current display mode of the monitor.
    /// </param>
    /// <param name="device">
    ///     A monitor <see cref="Win32Native.DISPLAY_DEVICE" /> that represents the device monitor.
    /// </param>
    /// <param name="devModes">
    ///     A collection of <see cref="Win32Native.DEVMODE" />s representing the accepted monitor display modes.
    /// </param>
    public MonitorInfoEntry(string currentDisplayMode, Win32Native.DISPLAY_DEVICE device,
        Win32Native.DEVMODE[] devModes) {
        LastUpdated = DateTime.UtcNow;

        Name = device.DeviceName;
        Description = device.DeviceString;
        Flags = device.StateFlags.ToString();
        // Modes that differ only in fields other than width and height collapse into one string,
        // such as "1920x1080", and Distinct keeps the first-seen order.
        DisplayModes = devModes
            .Select(devMode => $"{devMode.dmPelsWidth}x{devMode.dmPelsHeight}")
            .Distinct()
            .ToArray();
        CurrentDisplayMode = currentDisplayMode;
    }

    /// <summary>
    ///     The last time the monitor information was updated.
    /// </summary>
    public DateTime LastUpdated { get; private set; }

    /// <summary>
    ///     The monitor name.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>DeviceName</c> in <c>DISPLAY_DEVICE</c>.
    /// </remarks>
    public string Name { get; }
    /// <summary>
    ///     A description of the monitor.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>DeviceString</c> in <c>DISPLAY_DEVICE</c>.
    /// </remarks>
    public string Description { get; }
    /// <summary>
    ///     The state flags of the monitor.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>StateFlags</c> in <c>DISPLAY_DEVICE</c>.
    /// </remarks>
    public string Flags { get; }
    /// <summary> 
    ///     A collection of accepted monitor display modes.
    /// </summary>
    /// <remarks>
    ///     Provided by <c>DEVMODE</c>.
    /// </remarks>
    public string[] DisplayModes { get; }
    /// <summary>
    ///     The current display mode of the monitor.
    /// </summary>
    public string CurrentDisplayMode { get; }

    /// <summary>
    ///     Updates the information on this monitor.
    /// </summary>
    /// <returns>
    ///     The asynchronous task for updating the monitor information.
    /// </returns>
    public override Task Update() {
        // The entry is immutable; the collection replaces it on refresh.
        return Task.CompletedTask;
    }
}
