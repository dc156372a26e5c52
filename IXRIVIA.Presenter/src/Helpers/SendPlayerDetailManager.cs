/*
 * Reports this machine's hardware, operating system, MAC address and serial numbers to a central
 * API as a form POST keyed by the player UUID. StartManager subscribes to the named value cache's
 * "player_uuid" entry for both its Changed and Created events and sends once right away. Each of
 * those events then triggers another send, until StopManager detaches the handlers. The _started
 * flag, checked under a lock on the instance, makes repeated start or stop calls do nothing. Each
 * send runs on the thread pool, waits for the first device info update, builds the body under the
 * device info lock, posts it, and logs any exception rather than rethrowing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Extensions.Logging;

namespace IXRIVIA.Helpers
{
    class SendPlayerDetailManager
    {

        /// <summary>
        /// One HttpClient instance is reused by every send for the life of the process.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        private static readonly SendPlayerDetailManager _instance = new SendPlayerDetailManager();
        public static SendPlayerDetailManager Instance { get { return _instance; } }

        private readonly ILogger _logger = LogManager.Factory.CreateLogger<SendPlayerDetailManager>();

        private volatile bool _started = false;

        private SendPlayerDetailManager()
        {
        }

        public void StartManager()
        {
            lock (this)
            {
                // A second StartManager call while already started does nothing, so the handlers
                // are attached at most once.
                if (!_started)
                {
                    _logger.LogInformation("starting SendPlayerDetailManager");
                    _started = true;

                    var playerUuidWatcher = NamedValueCache.Instance["player_uuid"];
                    playerUuidWatcher.Changed += PlayerUuidWatcher_Changed;
                    playerUuidWatcher.Created += PlayerUuidWatcher_Changed;

                    // The returned task is not awaited, so StartManager returns before the POST
                    // finishes, and errors surface only in the log.
                    SendPlayerDetail();
                }
            }
        }

        private Task SendPlayerDetail()
        {
            return Task.Run(async () =>
            {
                try
                {
                    // Wait for device info
                    await CEF.DeviceInfo.Instance.WaitForFirstUpdateComplete();

                    _logger.LogInformation("sending player details to central API");

                    // Get Ethernet address
                    var effectiveMacAddress = "";
                    // MAC choice: the first Ethernet interface, else the first Wi-Fi interface,
                    // else an empty string. PhysicalAddress.ToString gives hex digits with no
                    // separators, such as 001A2B3C4D5E.
                    var ethernetNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces().Where(i => i.NetworkInterfaceType == NetworkInterfaceType.Ethernet);
                    if (ethernetNetworkInterfaces.Count() > 0)
                    {
                        effectiveMacAddress = ethernetNetworkInterfaces.Select(i => i.GetPhysicalAddress().ToString()).First();
                    }
                    else
                    {
                        // Fall back to WiFi if no Ethernet
                        var wirelessNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces().Where(i => i.NetworkInterfaceType == NetworkInterfaceType.Wireless80211);
                        if (wirelessNetworkInterfaces.Count() > 0)
                        {
                            effectiveMacAddress = wirelessNetworkInterfaces.Select(i => i.GetPhysicalAddress().ToString()).First();
                        }
                    }

                    var bodyDictionary = new Dictionary<string, string>();
                    await CEF.DeviceInfo.Instance.UseDeviceInfoRootUnderLockAsyncInternal(root =>
                    {
                        // Memory capacities are summed as ulong, so two 8 GiB modules give
                        // 17179869184. The number_processors field holds the summed core counts,
                        // not a socket count.
                        bodyDictionary = new Dictionary<string, string> {
                            { "manufacturer", root.Computer.Manufacturer },
                            { "model", root.Computer.Model },
                            { "number_logical_processors", root.Cpus.Sum(cpu => cpu.NumberLogicalProcessors).ToString() },
                            { "number_processors", root.Cpus.Sum(cpu => cpu.NumberCores).ToString() },
                            { "physical_memory", root.Memory.Aggregate((ulong)0, (memo, memory) => memo + memory.Capacity).ToString() },
                            { "mac_address", effectiveMacAddress },
                            { "os_manufacturer", root.OperatingSystem.Name },
                            { "os_version", root.OperatingSystem.Version },
                            { "os_architecture", root.OperatingSystem.Architecture },
                        };

                        {
                            // The four serial number lookups follow the same pattern: a key whose
                            // value is null or empty is left out of the body.
                            var serialNumber = root.SerialNumbers.SerialNumbers.FirstOrDefault(entry => entry.Key == "effective").Value ?? "";
                            if (!string.IsNullOrEmpty(serialNumber))
                            {
                                bodyDictionary.Add("serial_number", serialNumber);
                            }
                        }

                        {
                            var serialNumber = root.SerialNumbers.SerialNumbers.FirstOrDefault(entry => entry.Key == "baseboard").Value ?? "";
                            if (!string.IsNullOrEmpty(serialNumber))
                            {
                                bodyDictionary.Add("baseboard_serial_number", serialNumber);
                            }
                        }

                        {
                            var serialNumber = root.SerialNumbers.SerialNumbers.FirstOrDefault(entry => entry.Key == "bios").Value ?? "";
                            if (!string.IsNullOrEmpty(serialNumber))
                            {
                                bodyDictionary.Add("bios_serial_number", serialNumber);
                            }
                        }

                        {
                            var serialNumber = root.SerialNumbers.SerialNumbers.FirstOrDefault(entry => entry.Key == "uuid").Value ?? "";
                            if (!string.IsNullOrEmpty(serialNumber))
                            {
                                bodyDictionary.Add("uuid_serial_number", serialNumber);
                            }
                        }
                    });

                    // Create form
                    var body = new FormUrlEncodedContent(bodyDictionary);

                    // The UUID is read at send time, so a send triggered by a change event posts
                    // under the new value.
                    var playerUuidString = HttpUtility.HtmlEncode(NamedValueCache.Instance.GetValue("player_uuid"));

                    // Relative resolution replaces the base URL's last path segment unless that
                    // segment ends with a slash.
                    var uri = new Uri(new Uri(DigitalSignage.Configuration.RuntimeConfiguration.Instance.ApiBaseUrl), $"player/detail/{playerUuidString}");

                    var response = await _httpClient.PostAsync(uri, body);
                    var responseString = await response.Content.ReadAsStringAsync();

                    // The status code is only logged at debug level, so a non-success reply does
                    // not reach the catch block.
                    _logger.LogDebug($"API response; status={response.StatusCode}, body={responseString}");
                }
                catch (Exception e)
                {
                    // Every failure stops here, so the task returned by SendPlayerDetail does not
                    // fault.
                    _logger.LogError($"failed to send player details to API; [{e.GetType().Name}]: {e.Message}");
                }
            });
        }

        /// <summary>
        /// This handler is bound to both Changed and Created, so creating or updating the UUID
        /// resends the details.
        /// </summary>
        private void PlayerUuidWatcher_Changed(object sender, object e)
        {
            SendPlayerDetail();
        }

        /// <summary>
        /// Only detaches the handlers, so a send that is already running still completes. The
        /// method does no asynchronous work.
        /// </summary>
        public Task StopManager()
        {
            lock (this)
            {
                if (_started)
                {
                    _logger.LogInformation("stopping SendPlayerDetailManager");
                    _started = false;

                    var playerUuidWatcher = NamedValueCache.Instance["player_uuid"];
                    playerUuidWatcher.Changed -= PlayerUuidWatcher_Changed;
                    playerUuidWatcher.Created -= PlayerUuidWatcher_Changed;
                }
            }
            return Task.CompletedTask;
        }
    }
}
