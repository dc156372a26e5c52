using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace IXRIVIA.DeviceInfo;

/// <summary>
///     Represents an entry in device information regarding device network interfaces.
/// </summary>
internal class NetworkInterfaceCollectionInfoEntry : AbstractDeviceInfoEntry, IEnumerable<NetworkInterfaceInfoEntry>  {
    /// <summary>
    ///     Device interfaces that shouldn't be included in server information.
    /// </summary>
    private static readonly IEnumerable<Regex> _deviceFilter = new[] {
        new Regex(@"^Microsoft Wi-Fi Direct Virtual Adapter", RegexOptions.Compiled | RegexOptions.IgnoreCase),
        new Regex(@"^Bluetooth Device", RegexOptions.Compiled | RegexOptions.IgnoreCase),
        new Regex(@"^Microsoft KM-TEST Loopback Adapter", RegexOptions.Compiled | RegexOptions.IgnoreCase),
        new Regex(@"^VirtualBox", RegexOptions.Compiled | RegexOptions.IgnoreCase),
        new Regex(@"^TAP-Windows Adapter", RegexOptions.Compiled | RegexOptions.IgnoreCase),
        new Regex(@"OpenVPN", RegexOptions.Compiled | RegexOptions.IgnoreCase),
        new Regex(@"^Wintun", RegexOptions.Compiled | RegexOptions.IgnoreCase)
    };

    /// <summary>
    ///     Network interfaces may be updated quite frequently, at the interval at which server network interface information
    ///     should be updated.
    /// </summary>
    private static readonly TimeSpan UpdateInterval = TimeSpan.FromMinutes(1);
    private DateTime _lastUpdated = DateTime.MinValue;

    /// <summary>
    ///     Enumeration of <see cref="NetworkInterfaceInfoEntry" />s which represent device network interfaces.
    /// </summary>
    private IEnumerable<NetworkInterfaceInfoEntry> _interfaces;

    /// <summary>
    ///     Gets an enumerator representing the device's network interfaces.
    /// </summary>
    /// <returns>
    ///     The enumerate for the device's network interfaces.
    /// </returns>
    public IEnumerator<NetworkInterfaceInfoEntry> GetEnumerator() {
        return _interfaces.GetEnumerator();
    }

    /// <summary>
    ///     Gets an enumerator representing the device's network interfaces.
    /// </summary>
    /// <returns>
    ///     The enumerate for the device's network interfaces.
    /// </returns>
    IEnumerator IEnumerable.GetEnumerator() {
        return _interfaces.GetEnumerator();
    }

    /// <summary>
    ///     Updates the information on device network interfaces.
    /// </summary>
    public override Task Update() {
        return Task.Run(async () => {
            // Adapters are re-enumerated at most once a minute, and each refresh replaces every
            // entry.
            if (_interfaces == null || DateTime.UtcNow - _lastUpdated > UpdateInterval) {
                // The timestamp is set before enumerating, so a failure is not retried until the
                // interval has passed.
                _lastUpdated = DateTime.UtcNow;

                // Tunnel and loopback adapters are excluded by type, and the rest are excluded by
                // Description pattern.
                _interfaces = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(iface =>
                        iface.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                        iface.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                        !_deviceFilter.Any(filter => filter.IsMatch(iface.Description)))
                    .Select(newInterface => new NetworkInterfaceInfoEntry(newInterface))
                    .ToArray();
            }

            foreach (NetworkInterfaceInfoEntry iface in _interfaces) {
                await iface.Update();
            }
        });
    }

    /// <summary>
    ///     Gets an object representing a serializable version of the device's network interfaces.
    /// </summary>
    /// <returns>
    ///     An object representing the network interfaces.
    /// </returns>
    public override object Serialize() {
        // Returns a lazy sequence, and throws when Update has not run.
        return _interfaces
            .Select(iface => iface.Serialize());
    }
}
