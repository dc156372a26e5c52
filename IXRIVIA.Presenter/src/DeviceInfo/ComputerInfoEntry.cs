/*
 * Collects host identity on a pool thread. It reads the manufacturer and model from WMI
 * Win32_ComputerSystem, builds a fully qualified host name from the DNS host name and the IP
 * domain, and records the standard timezone name and a millisecond Unix timestamp. A run is
 * skipped when the previous one began less than 24 hours ago, so the properties keep their earlier
 * values between refreshes. The base Serialize outputs all of these, LastUpdated included.
 */
using IXRIVIA.Native;
using System;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace IXRIVIA.DeviceInfo
{
    internal class ComputerInfoEntry : AbstractDeviceInfoEntry
    {
        public string HostName { get; private set; }
        public string HostFqdn { get; private set; }
        public string Domain { get; private set; }
        public string Manufacturer { get; private set; }
        public string Model { get; private set; }
        public string Timezone { get; private set; }
        public long UnixTimestampMillis { get; private set; }
        public DateTime LastUpdated { get; private set; } = DateTime.MinValue;

        public override Task Update()
        {
            return Task.Run(() =>
            {
                // LastUpdated starts at DateTime.MinValue, so the first call always goes on to
                // query.
                if (DateTime.UtcNow - LastUpdated < UpdateInterval)
                {
                    return;
                }
                // The time is stamped before the query, so a query that throws still counts as a
                // run for the next 24 hours.
                LastUpdated = DateTime.UtcNow;
                using (var computers = new ManagementClass("Win32_ComputerSystem"))
                using (var computerInstances = computers.GetInstances())
                {
                    if (computerInstances.Count == 0)
                    {
                        return;
                    }
                    // If several instances come back, each one overwrites the same properties and
                    // the last one wins.
                    foreach (var computer in computers.GetInstances())
                    {
                        using (computer)
                        {
                            HostName = Environment.MachineName;
                            Manufacturer = computer.GetManagementObjectEntryOrDefault<string>("Manufacturer", null);
                            Model = computer.GetManagementObjectEntryOrDefault<string>("Model", null);
                            string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                            string hostname = System.Net.Dns.GetHostName();
                            // The domain gets a leading dot, so it can be appended and compared as
                            // a suffix, e.g. domain corp and host pc1 give .corp and pc1.corp.
                            domain = $".{domain}";
                            // A host name that already ends with the domain is left as it is, so
                            // the suffix is never added twice.
                            if (!hostname.EndsWith(domain))
                            {
                                hostname += domain;
                            }
                            // Domain is stored with its leading dot.
                            Domain = domain;
                            HostFqdn = hostname;
                            Timezone = Win32Native.GetCurrentTimezone().StandardName;
                            UnixTimestampMillis = DateTime.UtcNow.ToUnixTimestampMillis();
                        }
                    }
                }
            });
        }

        private static readonly TimeSpan UpdateInterval = TimeSpan.FromHours(24);
    }
}
