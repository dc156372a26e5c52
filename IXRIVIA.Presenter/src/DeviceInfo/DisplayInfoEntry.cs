using System.Threading.Tasks;

namespace IXRIVIA.DeviceInfo;

/// <summary>
///     Represents an entry in device information regarding device displays.
/// </summary>
internal class DisplayInfoEntry : AbstractDeviceInfoEntry {
    /// <summary>
    ///     Information about a device's <see cref="VideoAdapterInfoEntry" />s.
    /// </summary>
    public VideoAdapterCollectionInfoEntry Adapters { get; } = new VideoAdapterCollectionInfoEntry();

    /// <summary>
    ///     Updates the information on device displays.
    /// </summary>
    public override Task Update() {
        // No timing of its own applies here; the adapter collection decides how often to refresh.
        return Adapters.Update();
    }
}
