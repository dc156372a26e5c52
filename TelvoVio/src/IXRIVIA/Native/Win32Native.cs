using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace IXRIVIA.Native
{
    public class Win32Native
    {
        /// <summary>
        /// Matches the Win32 SC_ACTION layout: two 4-byte fields, 8 bytes per action.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class ScAction
        {
            public Int32 type;
            public UInt32 dwDelay;
        }

        public class FailureAction
        {
            public RecoverAction Type { get; set; }
            public int Delay { get; set; }
        }

        public enum RecoverAction
        {
            None = 0,
            Restart = 1,
            Reboot = 2,
            RunCommand = 3
        }

        /// <summary>
        /// Matches SERVICE_FAILURE_ACTIONS, the structure passed to ChangeServiceConfig2 at
        /// failure-actions level.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ServiceFailureActions
        {
            public int dwResetPeriod;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpRebootMsg;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpCommand;
            public int cActions;
            public IntPtr lpsaActions;
        }

        private const int SERVICE_ALL_ACCESS = 0xF01FF;
        private const int SC_MANAGER_ALL_ACCESS = 0xF003F;
        private const int SERVICE_CONFIG_FAILURE_ACTIONS = 0x2;
        private const int ERROR_ACCESS_DENIED = 0x5;

        [DllImport("advapi32.dll", EntryPoint = "OpenSCManager")]
        public static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, int dwDesiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenService")]
        public static extern IntPtr OpenService(IntPtr hScManager, string lpServiceName, int dwDesiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle")]
        public static extern bool CloseServiceHandle(IntPtr hScObject);

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2")]
        public static extern bool ChangeServiceFailureActions(IntPtr hService, int dwInfoLevel, [MarshalAs(UnmanagedType.Struct)] ref ServiceFailureActions lpInfo);

        [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool QueryServiceConfig2(IntPtr hService, uint dwInfoLevel, IntPtr buffer, uint cbBufSize, out uint pcbBytesNeeded);

        [DllImport("kernel32.dll", EntryPoint = "GetLastError")]
        public static extern int GetLastError();

        /// <summary>
        /// Returns false when either handle cannot be opened; the manager handle is not closed if
        /// only the service open fails.
        /// </summary>
        public static bool ChangeServiceRecoveryOption(string serviceName, Tuple<FailureAction, FailureAction, FailureAction> actions)
        {
            var scHandle = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scHandle == IntPtr.Zero)
            {
                return false;
            }

            var serviceHandle = OpenService(scHandle, serviceName, SERVICE_ALL_ACCESS);
            if (serviceHandle == IntPtr.Zero)
            {
                return false;
            }

            try
            {
                return ChangeServiceRecoveryOption(serviceHandle, actions);
            }
            finally
            {
                CloseServiceHandle(serviceHandle);
                CloseServiceHandle(scHandle);
            }
        }

        /// <summary>
        /// Exactly three actions are always written, for the first, second and later failures, each
        /// as type and delay pairs.
        /// </summary>
        public static bool ChangeServiceRecoveryOption(IntPtr serviceHandle, Tuple<FailureAction, FailureAction, FailureAction> actions)
        {
            var failureActions = new[] { actions.Item1, actions.Item2, actions.Item3 };
            var actionCount = failureActions.Length;
            
            // Flattened as type, delay, type, delay, type, delay; six ints, 24 bytes, matching
            // three SC_ACTION entries.
            int[] actionValues = new int[actionCount * 2];
            int valueIndex = 0;
            foreach (var action in failureActions)
            {
                actionValues[valueIndex++] = (int)action.Type;
                actionValues[valueIndex++] = action.Delay;
            }
            // Unmanaged copy so the native call reads a stable pointer; it is freed in the finally
            // block below.
            IntPtr actionsBuffer = Marshal.AllocHGlobal(actionCount * 8);
            Marshal.Copy(actionValues, 0, actionsBuffer, actionCount * 2);


            // Reset period 0 and null strings leave no reboot message or command set.
            var serviceFailureActions = new ServiceFailureActions
            {
                cActions = 0x3,
                dwResetPeriod = 0x0,
                lpCommand = null,
                lpRebootMsg = null,
                lpsaActions = actionsBuffer
            };

            try
            {
                // Only access denied throws; any other failure of the call still returns true.
                if (!ChangeServiceFailureActions(serviceHandle, SERVICE_CONFIG_FAILURE_ACTIONS, ref serviceFailureActions))
                {
                    if (GetLastError() == ERROR_ACCESS_DENIED)
                    {
                        throw new Exception("Access Denied while setting Failure Actions");
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(actionsBuffer);
            }
            return true;
        }


    }
}
