/*
 * Reports the state of a configured list of Windows services. The watch list is read once, at
 * construction, from the device_info_services_to_watch setting as a JSON array of service names,
 * with a built-in list as default. Update, at most every 30 seconds, asks the service control
 * manager for all services and maps each watched name to an entry recording whether it exists and
 * its status.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace IXRIVIA.DeviceInfo
{
    internal class SystemServiceCollectionInfoEntry : AbstractDeviceInfoEntry, IEnumerable<SystemServiceInfoEntry>
    {
        private static readonly TimeSpan UpdateInterval = TimeSpan.FromSeconds(30);

        private readonly IReadOnlyList<string> _servicesToWatch;
        
        private DateTime _lastUpdated = DateTime.MinValue;

        private IEnumerable<SystemServiceInfoEntry> _services = Array.Empty<SystemServiceInfoEntry>();

        public SystemServiceCollectionInfoEntry()
        {
            // Invalid JSON in the setting makes the constructor throw.
            _servicesToWatch = JsonConvert.DeserializeObject<List<string>>(NamedValueCache.Instance.GetValueOrDefault("device_info_services_to_watch", "[\"TeamViewer\",\"Mesh Agent\",\"wuauserv\",\"W32Time\",\"RDS Watchdog Service\",\"RDS Module Service Host\"]"));
        }

        public override Task Update()
        {
            return Task.Run(() =>
            {
                if (DateTime.UtcNow - _lastUpdated < UpdateInterval)
                {
                    return;
                }
                
                _lastUpdated = DateTime.UtcNow;
                
                Dictionary<string, ServiceController> serviceMap;
                try
                {
                    // List.Contains compares case-sensitively, so a watched name that differs from
                    // the real service name only in case is reported as missing.
                    serviceMap = ServiceController
                        .GetServices()
                        .Where(service => _servicesToWatch.Contains(service.ServiceName))
                        .ToDictionary(service => service.ServiceName, service => service);
                }
                catch (Exception)
                {
                    // No service control manager to ask: the list stays as it was (empty at first),
                    // and the rest of the device information still refreshes.
                    return;
                }
                
                // This Select is not materialised: each enumeration or Serialize builds new
                // entries from the captured serviceMap, in watch-list order, and a missing service
                // gets Exists false and a null Status.
                _services = _servicesToWatch.Select(serviceName =>
                {
                    if (serviceMap.ContainsKey(serviceName))
                    {
                        var service = serviceMap[serviceName];
                        return new SystemServiceInfoEntry(serviceName, true, service.Status.ToString());
                    }

                    return new SystemServiceInfoEntry(serviceName, false, null);
                });
            });
        }
        
        public override object Serialize()
        {
            return _services.Select(service => service.Serialize());
        }

        public IEnumerator<SystemServiceInfoEntry> GetEnumerator()
        {
            return _services.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _services.GetEnumerator();
        }
    }
}
