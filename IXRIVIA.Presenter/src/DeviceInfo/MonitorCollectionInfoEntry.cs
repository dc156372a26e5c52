using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IXRIVIA.DeviceInfo.Native;

namespace IXRIVIA.DeviceInfo;

/// <summary>
///     Represents an entry in device information regarding a device's active monitors.
/// </summary>
internal class MonitorCollectionInfoEntry : AbstractDeviceInfoEntry, IEnumerable<MonitorInfoEntry> {
    /// <summary>
    ///     May be updated quite frequently, at the interval at which server monitor information
    ///     should be updated.
    /// </summary>
    private static readonly TimeSpan UpdateInterval = TimeSpan.FromSeconds(30);

    private readonly Win32Native.DISPLAY_DEVICE[] _devices;
    private IEnumerable<MonitorInfoEntry> _monitors;
    /// <summary>
    /// MinValue together with the null check forces the first enumeration.
    /// </summary>
    private DateTime _lastUpdated;

    /// <summary>
    ///     Creates an instance of <see cref="MonitorCollectionInfoEntry" />.
    /// </summary>
    /// <param name="devices">
    ///     Monitors provided by <see cref="Win32Native.DISPLAY_DEVICE" />.
    /// </param>
    public MonitorCollectionInfoEntry(Win32Native.DISPLAY_DEVICE[] devices) {
        _devices = devices;
        _lastUpdated = DateTime.MinValue;
    }

    /// <summary>
    ///     Gets an enumerator representing the device's monitors.
    /// </summary>
    /// <returns>
    ///     The enumerate for the device's monitors.
    /// </returns>
    public IEnumerator<MonitorInfoEntry> GetEnumerator() {
        return _monitors.GetEnumerator();
    }

    /// <summary>
    ///     Gets an enumerator representing the device's monitors.
    /// </summary>
    /// <returns>
    ///     The enumerate for the device's monitors.
    /// </returns>
    IEnumerator IEnumerable.GetEnumerator() {
        return _monitors.GetEnumerator();
    }

    /// <summary>
    ///     Updates the information on device monitors.
    /// </summary>
    public override Task Update() {
        return Task.Run(async () => {
            // Monitors are re-enumerated at most every thirty seconds, and each refresh rebuilds
            // every entry.
            if (_monitors == null || DateTime.UtcNow - _lastUpdated > UpdateInterval) {
                _lastUpdated = DateTime.UtcNow;

                _monitors = _devices.SelectMany(adapter => {
                    // The modes are listed per adapter, so every monitor on the same adapter
                    // receives the same mode list and current mode.
                    var devModes = Win32Native.DEVMODE.GetEnumerator(adapter.DeviceName).ToArray();
                    // The current mode stays null when the current settings cannot be read.
                    string currentDisplayMode = null;

                    if (Win32Native.DEVMODE.GetAdapterCurrentSettings(adapter.DeviceName, out var devMode)) {
                        currentDisplayMode = $"{devMode.dmPelsWidth}x{devMode.dmPelsHeight}";
                    }

                    return Win32Native.GetAdapterMonitorEnumerator(adapter.DeviceName)
                        .Select(monitor => new MonitorInfoEntry(currentDisplayMode, monitor, devModes));
                }).ToArray();
            }

            foreach (MonitorInfoEntry monitor in _monitors) {
                await monitor.Update();
            }
        });
    }

    /// <summary>
    ///     Gets an object representing a serializable version of the device's monitors.
    /// </summary>
    /// <returns>
    ///     An object representing the monitors.
    /// </returns>
    public override object Serialize() {
        // Returns a lazy sequence, and throws when Update has not run.
        return _monitors
            .Select(monitor => monitor.Serialize());
    }
}
