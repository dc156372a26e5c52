/*
 * Holds a fixed snapshot of an 802.11 connection state, set once in the constructor, so Update has
 * nothing to refresh.
 */
using System.Threading.Tasks;

namespace IXRIVIA.DeviceInfo
{
    class Wireless802_11 : AbstractDeviceInfoEntry
    {
        /// <summary>
        /// Only connected is required: a disconnected adapter can be created with just false, which
        /// leaves the strings null and the numeric values zero.
        /// </summary>
        public Wireless802_11(
            bool connected,
            string security = null,
            string cipher = null,
            string ssid = null,
            uint signalQuality = 0,
            uint txRate = 0,
            uint rxRate = 0)
        {
            Connected = connected;
            Security = security;
            Cipher = cipher;
            Ssid = ssid;
            SignalQuality = signalQuality;
            TxRate = txRate;
            RxRate = rxRate;
        }

        public override Task Update()
        {
            return Task.CompletedTask;
        }

        public bool Connected { get; }
        public string Security { get; }
        public string Cipher { get; }
        public string Ssid { get; }
        public uint SignalQuality { get; }
        public uint TxRate { get; }
        public uint RxRate { get; }
    }
}
