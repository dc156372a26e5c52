/*
 * A background loop wakes every ten seconds and enforces the `disable_os_ntp_service` setting on
 * the Windows Time service. When the setting is empty or "true", it stops the service and sets its
 * start mode to Disabled; otherwise it only makes sure the start mode is Manual. The plugin also
 * exposes four methods as delegates: read an NTP offset, shift the UTC clock through
 * `SetSystemTime`, map an IANA zone to a Windows zone id, and apply that zone through
 * `WindowsTimezoneHelper`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NodaTime.TimeZones;
using NodaTime.TimeZones.Cldr;
using IXRIVIA;
using TelvoVio.Core;
using TelvoVio.Helpers;

namespace TelvoVio.Plugins.SystemTime
{
    /// <summary>
    /// background service that keeps the Windows Time service disabled or on manual start, depending on
    /// configuration, and exposes clock and timezone operations
    /// </summary>
    internal class SystemTimeProvider : BackgroundService, IRasPlugin
    {
        private readonly ILogger _logger;
        /// <summary>
        /// The watcher object is fetched once here, but its Value is read again on every access of
        /// `ShouldDisableOsNtpService`.
        /// </summary>
        private readonly KeyWatcher _disableOsNtpService;

        public SystemTimeProvider(ILogger<SystemTimeProvider> logger)
        {
            _logger = logger;
            _disableOsNtpService = NamedValueCache.Instance["disable_os_ntp_service"];
        }

        public string Name => nameof(SystemTimeProvider);
        public Version Version => new Version(1,0,0,0);
        public IEnumerable<Delegate> QueryInvocableMethods()
        {
            return new Delegate[]
            {
                new Func<string, double>(GetNetworkTimeDifference),
                new Func<double, bool>(AdjustSystemClock),
                new Func<string, string>(IanaTimeZoneToVendorTimeZone),
                new Func<string, bool>(SetSystemTimeZone)
            };
        }

        /// <summary>
        /// Fields follow the Win32 SYSTEMTIME order because the struct is passed by reference to
        /// `SetSystemTime`; `wDayOfWeek` is never filled in.
        /// </summary>
        internal struct SYSTEMTIME
        {
            public ushort wYear;
            public ushort wMonth;
            public ushort wDayOfWeek;
            public ushort wDay;
            public ushort wHour;
            public ushort wMinute;
            public ushort wSecond;
            public ushort wMilliseconds;
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetSystemTime(ref SYSTEMTIME st);
        
        /// <summary>
        /// For example, a null or empty value gives true, and so does "TRUE", but "false" or "yes"
        /// gives false.
        /// </summary>
        private bool ShouldDisableOsNtpService => string.IsNullOrEmpty(_disableOsNtpService.Value)
                                                  || _disableOsNtpService.Value.ToLower() == "true";

        /// <summary>
        /// The result is `TimeOffset` in seconds and may be fractional.
        /// </summary>
        public double GetNetworkTimeDifference(string server)
        {
            return new Ntp(server).GetTime().TimeOffset.TotalSeconds;
        }

        public bool AdjustSystemClock(double secondsToAdjust)
        {
            // UTC is used because `SetSystemTime` expects UTC; for example, 2.5 seconds added to
            // 12:00:00.000 gives 12:00:02.500.
            var oldTime = DateTime.UtcNow;
            var newTime = oldTime.AddSeconds(secondsToAdjust);
            var st = new SYSTEMTIME
            {
                wYear = (ushort)newTime.Year,
                wMonth = (ushort)newTime.Month,
                wDay = (ushort)newTime.Day,
                wHour = (ushort)newTime.Hour,
                wMinute = (ushort)newTime.Minute,
                wSecond = (ushort)newTime.Second,
                wMilliseconds = (ushort)newTime.Millisecond
            };
            _logger.LogInformation($"adjusting system clock by {secondsToAdjust.ToString()} second(s) from {oldTime:O} to {newTime:O}");
            // This returns false when the Win32 call fails; the error code stays available because
            // `SetLastError` is enabled.
            return SetSystemTime(ref st);
        }
        
        public string IanaTimeZoneToVendorTimeZone(string ianaTimezone)
        {
            var tzSource = TzdbDateTimeZoneSource.Default;
            var zoneMaps = tzSource.WindowsMapping.MapZones;
            // `CanonicalIdMap` maps every id, alias or canonical, to its canonical id, so this
            // collects the input's canonical id and its aliases; an input that is only an alias
            // matches no value and leads to the throw below.
            var mapZoneIds = tzSource.CanonicalIdMap.Where(map=>map.Value.Equals(ianaTimezone,StringComparison.OrdinalIgnoreCase)).Select(x=>x.Key).ToList();
            // This takes the first Windows mapping whose TZDB ids contain any collected id.
            var zoneMap = zoneMaps.FirstOrDefault(mapZone => mapZone.TzdbIds.Any(mapZoneIds.Contains));
            if (zoneMap != null)
            {
                return zoneMap.WindowsId;
            }
            throw new TimeZoneNotFoundException($"Timezone '{ianaTimezone}' not found in the common locale data repository (Windows CLDR)");
        }

        public bool SetSystemTimeZone(string ianaTimezone)
        {
            try
            {
                // Get Windows TZ
                WindowsTimezoneHelper.SetTimeZone(IanaTimeZoneToVendorTimeZone(ianaTimezone));
                // The cache is cleared so that `TimeZoneInfo.Local` in this process reflects the
                // new zone.
                TimeZoneInfo.ClearCachedData();
                return true;
            }
            catch (Exception exception)
            {
                // Any failure, including an unmapped zone, is logged and reported as false instead
                // of thrown.
                _logger.LogError($"failed to set system timezone: [{exception.GetType().Name}]: {exception.Message}");
            }
            return false;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // The delay comes first, so the first check runs ten seconds after start;
                // cancellation throws here, outside the try, and ends the loop.
                await Task.Delay(10000, stoppingToken);
                try
                {
                    // A new controller on each pass gives fresh `Status` and `StartType` values.
                    using var windowsTimeService = new ServiceController("Windows Time");
                    _logger.LogDebug($"Windows Time service: Status={windowsTimeService.Status}, StartType={windowsTimeService.StartType}, ShouldDisableOsNtpService={ShouldDisableOsNtpService}");
                    if (ShouldDisableOsNtpService)
                    {
                        switch (windowsTimeService.Status)
                        {
                            case ServiceControllerStatus.Stopped: 
                                break;
                            case ServiceControllerStatus.Running:
                                _logger.LogInformation($"service 'Windows Time' found running and will be stopped");
                                windowsTimeService.Stop();
                                // This waits at most one minute; a timeout throws and is caught
                                // below, and the next pass tries again.
                                windowsTimeService.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
                                break;
                            // Pending states are left alone and checked again on the next pass.
                            default:
                                _logger.LogDebug($"service 'Windows Time' found in transitional state {windowsTimeService.Status}; will wait until state settles to Running or Stopped");
                                break;
                        }
                        // The start mode is enforced whatever the running state, even while the
                        // service is still transitioning.
                        if (windowsTimeService.StartType != ServiceStartMode.Disabled)
                        {
                            _logger.LogInformation($"service 'Windows Time' found with start mode {windowsTimeService.StartType}; changing to Disabled");
                            ServiceHelper.ChangeStartMode(windowsTimeService, ServiceStartMode.Disabled);
                        }
                    }
                    else if (windowsTimeService.StartType != ServiceStartMode.Manual)
                    {
                        _logger.LogInformation($"service 'Windows Time' found with start mode {windowsTimeService.StartType}; changing to Manual");
                        ServiceHelper.ChangeStartMode(windowsTimeService, ServiceStartMode.Manual);
                    }
                }
                catch (Exception exception)
                {
                    // The error is logged and the loop goes on to its next ten-second wait.
                    _logger.LogError($"background task loop failed: [{exception.GetType().Name}]: {exception.Message}");
                }
            }
        }
    }
}
