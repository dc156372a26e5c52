/*
 * Describes one video adapter from its display device records. It keeps a monitor collection for
 * the adapter that is rebuilt at most once a minute and updated on every Update call.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using IXRIVIA.DeviceInfo.Native;

namespace IXRIVIA.DeviceInfo
{
    class VideoAdapterInfoEntry : AbstractDeviceInfoEntry
    {
        private readonly Win32Native.DISPLAY_DEVICE[] _devices;
        private static readonly TimeSpan UpdateInterval = TimeSpan.FromMinutes(1);
        public DateTime LastUpdated { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// The first record supplies the adapter name and description; an empty array leaves both
        /// null.
        /// </summary>
        public VideoAdapterInfoEntry(Win32Native.DISPLAY_DEVICE[] devices)
        {
            _devices = devices;
            if (devices.Length > 0)
            {
                var device = devices[0];
                Name = device.DeviceName;
                Description = device.DeviceString;
            }
        }

        public override Task Update()
        {
            return Task.Run(async () =>
            {
                // With a one-minute interval, a call 30 seconds after the last rebuild reuses the
                // collection, while a call at 90 seconds builds a new one.
                if (Monitors == null || DateTime.UtcNow - LastUpdated > UpdateInterval)
                {
                    LastUpdated = DateTime.UtcNow;
                    Monitors = new MonitorCollectionInfoEntry(_devices);
                }
                await Monitors.Update();
            });
        }

        public string Name { get; private set; }
        public string Description { get; private set; }

        public MonitorCollectionInfoEntry Monitors { get; private set; }
    }
}
