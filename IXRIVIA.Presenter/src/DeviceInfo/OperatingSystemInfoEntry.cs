/*
 * Describes the running operating system. The first Update reads name, vendor, architecture,
 * version, build, SKU, signed-on user and boot time from WMI's Win32_OperatingSystem class, then
 * creates the user list. Later calls skip that read, recompute uptime from the stored boot time
 * and refresh the user list, which throttles itself. LastUpdated is restamped on every call.
 */
using System;
using System.Management;
using System.Threading.Tasks;

namespace IXRIVIA.DeviceInfo
{
    internal class OperatingSystemInfoEntry : AbstractDeviceInfoEntry
    {
        public override async Task Update()
        {
            LastUpdated = DateTime.UtcNow;
            
            // Users doubles as the run-once flag: it is set after the WMI read even when no
            // instance was found, so missing OS data is never re-read.
            if (Users == null)
            {
                using var managementClass = new ManagementClass("Win32_OperatingSystem");
                
                using (var managementObjectCollection = managementClass.GetInstances())
                {
                    if (managementObjectCollection.Count != 0)
                    {
                        foreach (var managementObject in managementClass.GetInstances())
                        {
                            using (managementObject)
                            {
                                Name = managementObject.GetManagementObjectEntryOrDefault<string>("Name");

                                Manufacturer = managementObject.GetManagementObjectEntryOrDefault<string>("Manufacturer");

                                Architecture = managementObject.GetManagementObjectEntryOrDefault<string>("OSArchitecture");

                                Version = managementObject.GetManagementObjectEntryOrDefault<string>("Version");

                                Build = managementObject.GetManagementObjectEntryOrDefault<string>("BuildNumber");

                                var skuInt = managementObject.GetManagementObjectEntryOrDefault("OperatingSystemSKU", 0u);
                                
                                // A SKU number not defined in OperatingSystemSku is turned into 0
                                // before conversion, so every unknown SKU is reported the same
                                // way.
                                var sku = Enum.IsDefined(typeof(OperatingSystemSku), skuInt) ? skuInt : 0u;
                                
                                Sku = ((OperatingSystemSku) sku).ToString();

                                SignedOnUser = string.IsNullOrEmpty(Environment.UserDomainName)
                                    ? Environment.UserName
                                    : Environment.UserDomainName + "\\" + Environment.UserName;

                                var lastBootUpTime = managementObject.GetManagementObjectEntryOrDefault<string>("LastBootUpTime");
                                // An empty or missing LastBootUpTime leaves the boot time null,
                                // and UptimeMilliseconds then stays 0.
                                _osBootUpTime = !string.IsNullOrEmpty(lastBootUpTime) ? ManagementDateTimeConverter.ToDateTime(lastBootUpTime) : (DateTime?) null;
                            }
                        }
                    }
                }
                
                Users = new UsersCollectionInfoEntry();
            }

            if (_osBootUpTime != null)
            {
                // Ticks over TicksPerMillisecond: 2 hours is 72,000,000,000 ticks, giving
                // 7,200,000 ms.
                UptimeMilliseconds = (DateTime.Now - (DateTime) _osBootUpTime).Ticks / TimeSpan.TicksPerMillisecond;
            }
            
            await Users.Update();
        }

        public string Name { get; private set; }

        public string Manufacturer { get; private set; }

        public string Architecture { get; private set; }

        public string Version { get; private set; }

        public string Build { get; private set; }

        public string Sku { get; private set; }

        public UsersCollectionInfoEntry Users { get; private set; }

        public string SignedOnUser { get; private set; }

        public long UptimeMilliseconds { get; private set; }

        public DateTime LastUpdated { get; private set; } = DateTime.MinValue;

        private DateTime? _osBootUpTime;
    }
}
