using System;
using System.Collections.Generic;

namespace IXRIVIA.Launcher.Helpers
{
    /// <summary>
    /// The power settings to apply to the active power scheme, as in default_power_config.json or
    /// the power_config key.
    /// </summary>
    internal class PowerProfile
    {
        public List<PowerSetting> Settings { get; set; } = new List<PowerSetting>();

        internal class PowerSetting
        {
            public string Name { get; set; }

            public Guid Subgroup { get; set; }

            public Guid Setting { get; set; }

            /// <summary>
            /// The value on mains power (for timeouts, seconds; 0 is never).
            /// </summary>
            public uint AcValue { get; set; }

            /// <summary>
            /// The value on battery.
            /// </summary>
            public uint DcValue { get; set; }
        }
    }
}
