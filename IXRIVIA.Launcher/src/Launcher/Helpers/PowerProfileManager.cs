/*
 * A process-wide singleton that applies a PowerProfile to the power scheme now active. It reads
 * the active scheme's GUID, writes each setting's AC and DC value into that scheme, then sets the
 * same scheme active again. Every powrprof call goes through Check, so the first non-zero return
 * code stops the work with a Win32Exception.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace IXRIVIA.Launcher.Helpers
{
    /// <summary>
    /// Writes a PowerProfile into the active power scheme and re-activates the scheme.
    /// </summary>
    internal class PowerProfileManager
    {
        private static readonly PowerProfileManager _instance = new PowerProfileManager();

        public static PowerProfileManager Instance => _instance;

        [DllImport("powrprof.dll")]
        private static extern uint PowerGetActiveScheme(IntPtr userRootPowerKey, out IntPtr activePolicyGuid);

        [DllImport("powrprof.dll")]
        private static extern uint PowerWriteACValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid, ref Guid subGroupOfPowerSettingsGuid, ref Guid powerSettingGuid, uint acValueIndex);

        [DllImport("powrprof.dll")]
        private static extern uint PowerWriteDCValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid, ref Guid subGroupOfPowerSettingsGuid, ref Guid powerSettingGuid, uint dcValueIndex);

        [DllImport("powrprof.dll")]
        private static extern uint PowerSetActiveScheme(IntPtr userRootPowerKey, ref Guid schemeGuid);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        private PowerProfileManager()
        {
        }

        /// <summary>
        /// Throws a Win32Exception naming the first call that fails.
        /// </summary>
        public void ApplyProfile(PowerProfile profile)
        {
            // PowerGetActiveScheme allocates the returned GUID itself and the caller must release
            // it with LocalFree.
            Check(PowerGetActiveScheme(IntPtr.Zero, out var schemePtr));

            Guid scheme;
            try
            {
                // The GUID is copied into managed memory before the native block is freed in the
                // finally block, so the scheme stays usable afterwards.
                scheme = (Guid)Marshal.PtrToStructure(schemePtr, typeof(Guid));
            }
            finally
            {
                LocalFree(schemePtr);
            }

            // If a write fails partway, the settings already written stay in the scheme, and the
            // scheme is not activated again.
            foreach (var setting in profile.Settings)
            {
                var subgroup = setting.Subgroup;
                var settingGuid = setting.Setting;
                // The AC value applies on mains power and the DC value on battery; both are always
                // written for each setting.
                Check(PowerWriteACValueIndex(IntPtr.Zero, ref scheme, ref subgroup, ref settingGuid, setting.AcValue));
                Check(PowerWriteDCValueIndex(IntPtr.Zero, ref scheme, ref subgroup, ref settingGuid, setting.DcValue));
            }

            // Setting the active scheme again makes the values just written take effect.
            Check(PowerSetActiveScheme(IntPtr.Zero, ref scheme));
        }

        private static void Check(uint result)
        {
            if (result != 0)
            {
                // The return code is used as a Win32 error code, so the exception's message is the
                // system's text for that code.
                throw new Win32Exception((int)result);
            }
        }
    }
}
