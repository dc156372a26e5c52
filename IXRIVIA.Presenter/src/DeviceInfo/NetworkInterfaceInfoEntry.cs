/*
 * Keeps a refreshable snapshot of one network adapter. Identity fields are read once in the
 * constructor, and Update refreshes the rest in two tiers on a background task. Calls under a
 * minute apart do nothing; otherwise status, speed and byte counters are read. At most every 15
 * minutes Update also re-reads the IP configuration, the apparent public address (from
 * DivinePublicAddress, over an HTTP request bound to this adapter) and, for Wi-Fi, the wireless
 * connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using IXRIVIA.DeviceInfo.Native;

namespace IXRIVIA.DeviceInfo
{
    internal class NetworkInterfaceInfoEntry : AbstractDeviceInfoEntry
    {
        private readonly string _interfaceId;

        private readonly NetworkInterface _interface;
        
        /// <summary>
        /// Gate for the quick tier: after a run at t = 0 s, a call at t = 40 s returns at once and
        /// one at t = 65 s runs.
        /// </summary>
        private static readonly TimeSpan BasicUpdateInterval = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Checked only after the one-minute gate passes: with a slow run at t = 0 and calls every
        /// 10 minutes, the next slow run comes at t = 20 min, not 15.
        /// </summary>
        private static readonly TimeSpan ExtendedUpdateInterval = TimeSpan.FromMinutes(15);

        private DateTime _lastExtendedUpdate = DateTime.MinValue;

        public NetworkInterfaceInfoEntry(NetworkInterface networkInterface)
        {
            _interface = networkInterface;

            LastUpdated = DateTime.MinValue;
            
            Id = networkInterface.Id;
            
            Name = networkInterface.Name;
            
            Device = networkInterface.Description;
            
            NetworkInterfaceType = networkInterface.NetworkInterfaceType.ToString();
            
            // PhysicalAddress.ToString writes the bytes as hex digits without separators, twelve
            // digits for a six-byte address.
            PhysicalAddress = networkInterface.GetPhysicalAddress().ToString();
        }
        
        public override Task Update()
        {
            // Task.Run unwraps the async lambda, so the returned task completes only after the
            // awaited public-address lookup as well.
            return Task.Run(async () =>
            {

                if (DateTime.UtcNow - LastUpdated < BasicUpdateInterval)
                {
                    return;
                }

                // Timed by its own stamp, as LastUpdated moves every minute. With the MinValue
                // start the first call always runs the extended part.
                var skipExtended = DateTime.UtcNow - _lastExtendedUpdate < ExtendedUpdateInterval;
                
                // Stamped before any reading, so an exception further down still faults the task
                // and holds off the next attempt for a minute.
                LastUpdated = DateTime.UtcNow;
                
                OperationalStatus = _interface.OperationalStatus.ToString();

                Speed = _interface.Speed;

                try
                {
                    var statistics = _interface.GetIPStatistics();

                    BytesSent = statistics.BytesSent;

                    BytesReceived = statistics.BytesReceived;
                }
                catch (Exception)
                {
                    // Counters the platform does not give keep their last values.
                }

                if (skipExtended)
                {
                    return;
                }

                // Takes the moment the slow tier starts, so a slow tier that throws part-way is
                // not retried for 15 minutes.
                _lastExtendedUpdate = LastUpdated;

                var properties = _interface.GetIPProperties();

                // These Select calls are lazy: they hold the properties collections and turn
                // addresses into strings each time a caller enumerates them.
                GatewayAddresses = properties.GatewayAddresses.Select(address => address.Address.ToString());

                UnicastAddresses = properties.UnicastAddresses.Select(address => address.Address.ToString());

                DhcpServerAddresses = properties.DhcpServerAddresses.Select(address => address.ToString());

                DnsAddresses = properties.DnsAddresses.Select(address => address.ToString());

                DnsSuffix = properties.DnsSuffix;

                try
                {
                    // Only an interface that is Up is asked; a null answer keeps the earlier
                    // address, while an interface not Up clears it.
                    if (_interface.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                    {
                        var apparentPublicAddress = await DivinePublicAddress(_interface);
                        ApparentPublicAddress = apparentPublicAddress ?? ApparentPublicAddress;
                    }
                    else
                    {
                        ApparentPublicAddress = null;
                    }
                }
                catch (Exception)
                {
                    // NOOP
                }
                
                // Wi-Fi only: open a WLAN client session, query this interface's current
                // connection, copy the returned block into a managed struct, then free the block
                // and close the session.
                if (_interface.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                {
                    UInt32 negotiated_version = 0;
                    IntPtr session_handle = IntPtr.Zero;

                    Win32Native.ThrowIfError(
                        Win32Native.WlanOpenHandle(2, IntPtr.Zero, out negotiated_version, out session_handle)
                    );

                    try
                    {
                        int data_size = 0;
                        IntPtr p_data = IntPtr.Zero;
                        Win32Native.WlanOpcodeValueType op_code = 0;

                        // The WLAN API names interfaces by GUID, so the adapter Id is parsed as
                        // one; a non-GUID Id throws into the catch below.
                        Win32Native.ThrowIfError(Win32Native.WlanQueryInterface(session_handle,
                            Guid.Parse(_interface.Id), Win32Native.WlanIntfOpcode.CurrentConnection, IntPtr.Zero,
                            out data_size, out p_data, out op_code));

                        try
                        {
                            Win32Native.WlanConnectionAttributes conn_attr =
                                (Win32Native.WlanConnectionAttributes) Marshal.PtrToStructure(p_data,
                                    typeof(Win32Native.WlanConnectionAttributes));

                            // Decodes only the first SSIDLength bytes of the fixed buffer as
                            // ASCII; a length of 4 takes bytes 0 to 3, and any byte above 127
                            // becomes '?'.
                            Wireless802_11 = new Wireless802_11(
                                conn_attr.isState == Win32Native.WlanInterfaceState.Connected,
                                conn_attr.wlanSecurityAttributes.dot11AuthAlgorithm.ToString(),
                                conn_attr.wlanSecurityAttributes.dot11CipherAlgorithm.ToString(),
                                new String(Encoding.ASCII.GetChars(conn_attr.wlanAssociationAttributes.dot11Ssid.SSID,
                                    0, (int) conn_attr.wlanAssociationAttributes.dot11Ssid.SSIDLength)),
                                conn_attr.wlanAssociationAttributes.wlanSignalQuality,
                                conn_attr.wlanAssociationAttributes.txRate,
                                conn_attr.wlanAssociationAttributes.rxRate
                            );
                        }
                        finally
                        {
                            Win32Native.WlanFreeMemory(p_data);
                        }
                    }
                    catch (Exception)
                    {
                        // NOOP
                    }
                    finally
                    {
                        // Closes the session opened above on every path through the try, whether
                        // or not the query succeeded.
                        Win32Native.WlanCloseHandle(session_handle, IntPtr.Zero);
                    }
                }
            });
        }
        
        

        /// <summary>
        /// Asks a web service which address the request arrives from; the work runs synchronously
        /// and the answer is wrapped in a completed task, with a null result for a non-OK status.
        /// </summary>
        private Task<string> DivinePublicAddress(NetworkInterface networkInterface)
        {
            // The setting is lower-cased first, so "False" or "FALSE" also switch the lookup off;
            // any other value leaves it on.
            if (NamedValueCache.Instance.GetValueOrDefault("device_info_resolve_apparent_public_address", "true").ToLower() == "false")
            {
                return null;
            }

            var request = (HttpWebRequest) WebRequest.Create(NamedValueCache.Instance.GetValueOrDefault("device_info_public_ip_api_uri", "https://devicehub.example/papi/v2/system/my-ip"));
            
            // No idle reuse, lease, cache or keep-alive: each lookup opens a new connection, so
            // the bind delegate below chooses the source address every time.
            request.ServicePoint.MaxIdleTime = 0;
            request.ServicePoint.ConnectionLeaseTimeout = 0;
            request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            request.KeepAlive = false;
            
            // Binds to the first unicast address of this adapter in the remote end's family, and
            // throws when the adapter has none.
            request.ServicePoint.BindIPEndPointDelegate = (servicePoint, remoteEndPoint, retryCount) =>
            {
                if (remoteEndPoint.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    var ipv6 = networkInterface
                        .GetIPProperties()
                        .UnicastAddresses
                        .FirstOrDefault(address => address.Address.AddressFamily == AddressFamily.InterNetworkV6);

                    if (ipv6 != null)
                    {
                        return new IPEndPoint(ipv6.Address, 0);
                    }
                    throw new Exception();
                }

                var ipv4 = networkInterface
                    .GetIPProperties()
                    .UnicastAddresses
                    .FirstOrDefault(address => address.Address.AddressFamily == AddressFamily.InterNetwork);
                
                if (ipv4 != null)
                {
                    return new IPEndPoint(ipv4.Address, 0);
                }

                throw new Exception();
            };
            
            // HttpWebRequest throws a WebException for error statuses such as 404 or 500 instead
            // of returning them; the catch in Update absorbs it.
            if (((HttpWebResponse) request.GetResponse()).StatusCode == HttpStatusCode.OK)
            {
                using var stream = new StreamReader(request.GetResponse().GetResponseStream());
                
                // The body must be a JSON object with an ip field: {"ip":"x"} yields "x", and a
                // body without ip yields null, so Update keeps the old value.
                dynamic response = Newtonsoft.Json.Linq.JObject.Parse(stream.ReadToEnd());
                
                return Task.FromResult((string) response.ip);
            }

            return Task.FromResult<string>(null);
        }
        
        public DateTime LastUpdated { get; private set; }

        public string Id { get; }

        public string Name { get; }

        public string Device { get; }

        public string NetworkInterfaceType { get; }

        public string OperationalStatus { get; private set; }

        public long Speed { get; private set; }

        public string PhysicalAddress { get; }

        public IEnumerable<string> GatewayAddresses { get; private set; }

        public IEnumerable<string> UnicastAddresses { get; private set; }

        public IEnumerable<string> DhcpServerAddresses { get; private set; }

        public IEnumerable<string> DnsAddresses { get; private set; }

        /// <summary>
        /// Null until a lookup succeeds, and reset to null at any slow-tier run that finds the
        /// interface not Up.
        /// </summary>
        public string ApparentPublicAddress { get; private set; }

        public string DnsSuffix { get; private set; }

        public long BytesSent { get; private set; }
        
        public long BytesReceived { get; private set; }
        
        /// <summary>
        /// Null for adapters that are not Wi-Fi and until a wireless query succeeds.
        /// </summary>
        public Wireless802_11 Wireless802_11 { get; private set; }
    }
}
