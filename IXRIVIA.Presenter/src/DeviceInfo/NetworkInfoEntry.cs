using System.Threading.Tasks;

namespace IXRIVIA.DeviceInfo;

/// <summary>
///     Represents an entry in device information regarding device network interfaces.
/// </summary>
internal class NetworkInfoEntry : AbstractDeviceInfoEntry {
    /// <summary>
    ///     Information about device's <see cref="NetworkInterfaceInfoEntry" />s.
    /// </summary>
    public NetworkInterfaceCollectionInfoEntry Adapters { get; } = new NetworkInterfaceCollectionInfoEntry();

    /// <summary>
    ///     Updates the information on device network interfaces.
    /// </summary>
    public override Task Update() {
        // The collection applies its own one-minute interval.
        return Adapters.Update();
    }
}
