/*
 * Wraps the user32 display-enumeration calls and the wlanapi interface-query calls, together with
 * the structs and enums whose layouts those native signatures expect. Adapters and their monitors
 * come from EnumerateDisplayDevices, and display modes come from the DEVMODE helpers. Both call
 * the native function with a rising index until it returns false. Every struct gets its size field
 * set before each call, because the native side reads it to learn the buffer layout. The wlan half
 * exposes raw calls: open a handle, query an interface, release the returned buffer with
 * WlanFreeMemory, then close the handle, with ThrowIfError turning nonzero result codes into
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace IXRIVIA.DeviceInfo.Native
{
    /// <summary>
    /// The display (user32) and Wi-Fi (wlanapi) calls that the device information entries make.
    /// </summary>
    internal static class Win32Native
    {
        #region display devices

        /// <summary>
        /// Bit flags, so StateFlags can hold several at once; for example 0x5 is AttachedToDesktop
        /// plus PrimaryDevice.
        /// </summary>
        [Flags]
        public enum DisplayDeviceStateFlags : uint
        {
            None = 0,
            AttachedToDesktop = 0x1,
            MultiDriver = 0x2,
            PrimaryDevice = 0x4,
            MirroringDriver = 0x8,
            VgaCompatible = 0x10,
            Removable = 0x20,
            ModesPruned = 0x8000000,
            Remote = 0x4000000,
            Disconnect = 0x2000000,
        }

        /// <summary>
        /// Field order, the Unicode charset and the ByValTStr sizes must match the native struct,
        /// so the marshaller copies the names inline as fixed 32- and 128-character buffers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DISPLAY_DEVICE
        {
            /// <summary>
            /// Byte size of this struct, set from Marshal.SizeOf before every EnumDisplayDevicesW
            /// call so the native side accepts the buffer.
            /// </summary>
            public int cb;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceString;

            /// <summary>
            /// Uint-backed enum, so it matches the 32-bit native field.
            /// </summary>
            public DisplayDeviceStateFlags StateFlags;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceID;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceKey;
        }

        /// <summary>
        /// Marshalled by position, so fields must not be reordered or resized; the positional
        /// fields here are the display variant of the native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DEVMODE
        {
            /// <summary>
            /// Passing -1 as the mode number asks for the mode currently in use rather than an
            /// indexed entry from the list of modes.
            /// </summary>
            private const int ENUM_CURRENT_SETTINGS = -1;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;

            public short dmSpecVersion;
            public short dmDriverVersion;
            /// <summary>
            /// Filled by Create; the native call reads it to know how much of the struct it may
            /// write.
            /// </summary>
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public int dmDisplayOrientation;
            public int dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;

            public short dmLogPixels;
            public int dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;

            /// <summary>
            /// A default DEVMODE would have dmSize 0, so every call site goes through here to get a
            /// struct sized by Marshal.SizeOf.
            /// </summary>
            private static DEVMODE Create()
            {
                return new DEVMODE { dmSize = (short) Marshal.SizeOf(typeof(DEVMODE)) };
            }

            /// <summary>Every display mode that the adapter offers.</summary>
            public static IEnumerable<DEVMODE> GetEnumerator(string deviceName)
            {
                var devMode = Create();
                // Index 0, 1, 2 and so on until the call fails past the last mode; if index 0
                // already fails, the sequence is empty.
                for (var modeNum = 0; EnumDisplaySettings(deviceName, modeNum, ref devMode); modeNum++)
                {
                    yield return devMode;
                    // Each call starts from a freshly sized struct rather than the one the
                    // previous call filled.
                    devMode = Create();
                }
            }

            /// <summary>The mode the adapter is in now.</summary>
            public static bool GetAdapterCurrentSettings(string deviceName, out DEVMODE devMode)
            {
                devMode = Create();
                // On failure devMode still holds only dmSize, so callers must check the return
                // value before reading it.
                return EnumDisplaySettings(deviceName, ENUM_CURRENT_SETTINGS, ref devMode);
            }
        }

        /// <summary>
        /// The entry point is pinned to the W variant so it matches the Unicode layout of
        /// DISPLAY_DEVICE.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumDisplayDevicesW")]
        private static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumDisplaySettingsW")]
        private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        /// <summary>
        /// Passing null lists adapters, while passing an adapter's DeviceName lists that adapter's
        /// monitors. The sequence is lazy, and each new enumeration restarts at index 0.
        /// </summary>
        private static IEnumerable<DISPLAY_DEVICE> EnumerateDisplayDevices(string device)
        {
            var displayDevice = new DISPLAY_DEVICE { cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE)) };
            for (uint devNum = 0; EnumDisplayDevices(device, devNum, ref displayDevice, 0); devNum++)
            {
                yield return displayDevice;
                displayDevice = new DISPLAY_DEVICE { cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE)) };
            }
        }

        /// <summary>The display adapters (one entry per adapter output).</summary>
        public static IEnumerable<DISPLAY_DEVICE> GetDisplayAdapterEnumerator()
        {
            return EnumerateDisplayDevices(null);
        }

        /// <summary>The monitors attached to the adapter output named <paramref name="adapterName"/>.</summary>
        public static IEnumerable<DISPLAY_DEVICE> GetAdapterMonitorEnumerator(string adapterName)
        {
            return EnumerateDisplayDevices(adapterName);
        }

        #endregion

        #region wlan

        /// <summary>Throws the Win32 error that a wlanapi call returned, if any.</summary>
        public static void ThrowIfError(uint result)
        {
            // The wlanapi calls return 0 on success and a Win32 error code otherwise, which
            // Win32Exception turns into its message text.
            if (result != 0)
            {
                throw new Win32Exception((int) result);
            }
        }

        /// <summary>
        /// Members after AutoconfEnabled count up by one, so CurrentOperationMode is 12. Statistics
        /// jumps to 0x10000101, so RSSI becomes 0x10000102.
        /// </summary>
        public enum WlanIntfOpcode
        {
            AutoconfEnabled = 1,
            BackgroundScanEnabled,
            MediaStreamingMode,
            RadioState,
            BssType,
            InterfaceState,
            CurrentConnection,
            ChannelNumber,
            SupportedInfrastructureAuthCipherPairs,
            SupportedAdhocAuthCipherPairs,
            SupportedCountryOrRegionStringList,
            CurrentOperationMode,
            Statistics = 0x10000101,
            RSSI,
        }

        public enum WlanOpcodeValueType
        {
            QueryOnly = 0,
            SetByGroupPolicy = 1,
            SetByUser = 2,
            Invalid = 3,
        }

        public enum WlanInterfaceState
        {
            NotReady = 0,
            Connected = 1,
            AdHocNetworkFormed = 2,
            Disconnecting = 3,
            Disconnected = 4,
            Associating = 5,
            Discovering = 6,
            Authenticating = 7,
        }

        public enum WlanConnectionMode
        {
            Profile = 0,
            TemporaryProfile,
            DiscoverySecure,
            DiscoveryUnsecure,
            Auto,
            Invalid,
        }

        public enum Dot11BssType
        {
            Infrastructure = 1,
            Independent = 2,
            Any = 3,
        }

        /// <summary>
        /// Unknown and Any share the value 0, so formatting a zero value may print either name.
        /// </summary>
        public enum Dot11PhyType : uint
        {
            Unknown = 0,
            Any = 0,
            FHSS = 1,
            DSSS = 2,
            IrBaseband = 3,
            OFDM = 4,
            HRDSSS = 5,
            ERP = 6,
            HT = 7,
            VHT = 8,
            IHV_Start = 0x80000000,
            IHV_End = 0xffffffff,
        }

        public enum Dot11AuthAlgorithm : uint
        {
            IEEE80211_Open = 1,
            IEEE80211_SharedKey = 2,
            WPA = 3,
            WPA_PSK = 4,
            WPA_None = 5,
            RSNA = 6,
            RSNA_PSK = 7,
            WPA3 = 8,
            WPA3_SAE = 9,
            OWE = 10,
            WPA3_ENT = 11,
            IHV_Start = 0x80000000,
            IHV_End = 0xffffffff,
        }

        /// <summary>
        /// WPA_UseGroup and RSN_UseGroup share 0x100, so the two cannot be told apart once parsed.
        /// </summary>
        public enum Dot11CipherAlgorithm : uint
        {
            None = 0x00,
            WEP40 = 0x01,
            TKIP = 0x02,
            CCMP = 0x04,
            WEP104 = 0x05,
            BIP = 0x06,
            GCMP = 0x08,
            GCMP_256 = 0x09,
            CCMP_256 = 0x0a,
            WPA_UseGroup = 0x100,
            RSN_UseGroup = 0x100,
            WEP = 0x101,
            IHV_Start = 0x80000000,
            IHV_End = 0xffffffff,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct Dot11Ssid
        {
            /// <summary>
            /// Count of meaningful bytes in SSID; bytes beyond this length are not part of the
            /// network name.
            /// </summary>
            public uint SSIDLength;

            /// <summary>
            /// Marshalled as an inline 32-byte array, not as a pointer.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] SSID;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WlanAssociationAttributes
        {
            public Dot11Ssid dot11Ssid;
            public Dot11BssType dot11BssType;

            /// <summary>
            /// The six-byte BSSID is stored inline in the struct.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] dot11Bssid;

            public Dot11PhyType dot11PhyType;
            public uint dot11PhyIndex;
            public uint wlanSignalQuality;
            public uint rxRate;
            public uint txRate;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WlanSecurityAttributes
        {
            /// <summary>
            /// UnmanagedType.Bool makes this a 4-byte Win32 BOOL; a default one-byte bool would
            /// shift every later field.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool bSecurityEnabled;

            [MarshalAs(UnmanagedType.Bool)]
            public bool bOneXEnabled;

            public Dot11AuthAlgorithm dot11AuthAlgorithm;
            public Dot11CipherAlgorithm dot11CipherAlgorithm;
        }

        /// <summary>
        /// Holds an inline 256-character profile name and the two nested structs by value, so its
        /// marshalled size depends on all three layouts.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WlanConnectionAttributes
        {
            public WlanInterfaceState isState;
            public WlanConnectionMode wlanConnectionMode;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strProfileName;

            public WlanAssociationAttributes wlanAssociationAttributes;
            public WlanSecurityAttributes wlanSecurityAttributes;
        }

        /// <summary>
        /// Returns a uint error code for ThrowIfError; a handle obtained here must later be passed
        /// to WlanCloseHandle.
        /// </summary>
        [DllImport("wlanapi.dll")]
        public static extern uint WlanOpenHandle(uint dwClientVersion, IntPtr pReserved, out uint pdwNegotiatedVersion, out IntPtr phClientHandle);

        [DllImport("wlanapi.dll")]
        public static extern uint WlanCloseHandle(IntPtr hClientHandle, IntPtr pReserved);

        /// <summary>
        /// LPStruct passes the Guid as a pointer. On success ppData points to wlanapi-owned memory
        /// of pdwDataSize bytes, shaped by the opcode, such as WlanConnectionAttributes for
        /// CurrentConnection.
        /// </summary>
        [DllImport("wlanapi.dll")]
        public static extern uint WlanQueryInterface(IntPtr hClientHandle, [In, MarshalAs(UnmanagedType.LPStruct)] Guid pInterfaceGuid,
            WlanIntfOpcode opCode, IntPtr pReserved, out int pdwDataSize, out IntPtr ppData, out WlanOpcodeValueType pWlanOpcodeValueType);

        /// <summary>
        /// Releases buffers that wlanapi allocated, such as the ppData from WlanQueryInterface;
        /// read the data out before calling this.
        /// </summary>
        [DllImport("wlanapi.dll")]
        public static extern void WlanFreeMemory(IntPtr pMemory);

        #endregion
    }
}
