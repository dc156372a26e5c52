using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace TelvoVio.Helpers
{
    public static class ServiceHelper
    {
        /// <summary>
        /// Passed for service type and error control so ChangeServiceConfig leaves those settings
        /// untouched and only the start type changes.
        /// </summary>
        private const uint SERVICE_NO_CHANGE = 0xFFFF_FFFF;
        private const uint SERVICE_QUERY_CONFIG = 0x1;
        private const uint SERVICE_CHANGE_CONFIG = 0x2;

        /// <summary>
        /// Full access to the service control manager.
        /// </summary>
        private const uint SC_MANAGER_ALL_ACCESS = 0xF003F;

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool ChangeServiceConfig(
            IntPtr hService,
            uint nServiceType,
            uint nStartType,
            uint nErrorControl,
            string lpBinaryPathName,
            string lpLoadOrderGroup,
            IntPtr lpdwTagId,
            [In] char[] lpDependencies,
            string lpServiceStartName,
            string lpPassword,
            string lpDisplayName);
        [DllImport("advapi32.dll", EntryPoint = "OpenService", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr OpenSCManager(string machineName, string databaseName, uint dwAccess);
        [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle")]
        public static extern int CloseServiceHandle(IntPtr hSCObject);

        /// <summary>
        /// Opens the service control manager and the service, then rewrites only the start type.
        /// The ServiceStartMode value is cast straight to the Win32 start-type code.
        /// </summary>
        public static void ChangeStartMode(System.ServiceProcess.ServiceController svc, ServiceStartMode mode)
        {
            IntPtr scManagerHandle = ServiceHelper.OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scManagerHandle == IntPtr.Zero)
            {
                Win32Exception win32Exception = new Win32Exception(Marshal.GetLastWin32Error());
                throw new ExternalException("failed to open the service manager: " + win32Exception.Message);
            }
            // Needs both query and change rights on the service; without change-config the call
            // below fails with access denied.
            IntPtr serviceHandle = ServiceHelper.OpenService(scManagerHandle, svc.ServiceName, SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG);
            if (serviceHandle == IntPtr.Zero)
                throw new ExternalException("Open Service Error");
            // All strings and the dependency list are null, which tells ChangeServiceConfig to
            // keep their current values.
            if (!ServiceHelper.ChangeServiceConfig(serviceHandle, SERVICE_NO_CHANGE, (uint)mode, SERVICE_NO_CHANGE, null, null, IntPtr.Zero, null, null, null, null))
            {
                Win32Exception win32Exception = new Win32Exception(Marshal.GetLastWin32Error());
                throw new ExternalException("Could not change service start type: " + win32Exception.Message);
            }
            // Handles are closed only on the success path; every throw above returns before
            // reaching these lines.
            ServiceHelper.CloseServiceHandle(serviceHandle);
            ServiceHelper.CloseServiceHandle(scManagerHandle);
        }

        /// <summary>
        /// Attempts to stop a service by name.
        /// </summary>
        /// <param name="name"></param>
        public static void StopService(string name)
        {
            var svc = new ServiceController(name);
            ServiceHelper.StopService(svc);
            svc.Close();
        }

        /// <summary>
        /// Attempts to stop a service.
        /// </summary>
        /// <param name="service"></param>
        public static void StopService(ServiceController service)
        {
            // Stop is only requested from the Running state; any other status, including pending
            // states, returns without action.
            if (service.Status.ToString().Trim().ToLower() == "running")
            {
                service.Stop();
                // Waits up to one minute; if the service has not stopped by then WaitForStatus
                // throws a timeout exception.
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
            }
        }

        /// <summary>
        /// Attempts to start a service by name.
        /// </summary>
        /// <param name="name"></param>
        public static void StartService(string name)
        {
            var svc = new ServiceController(name);
            ServiceHelper.StartService(svc);
            svc.Close();
        }

        /// <summary>
        /// Attempts to start a service.
        /// </summary>
        /// <param name="service"></param>
        public static void StartService(ServiceController service)
        {
            // Start is only requested from the Stopped state; a service already running or in a
            // pending state is left alone.
            if (service.Status.ToString().Trim().ToLower() == "stopped")
            {
                service.Start();
                // Waits up to one minute for Running; a timeout throws instead of returning.
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
            }
        }

        /// <summary>
        /// Attempts to disable a service by name.
        /// </summary>
        /// <param name="name"></param>
        public static void DisableService(string name)
        {
            var svc = new ServiceController(name);
            ServiceHelper.DisableService(svc);
            svc.Close();
        }

        public static void DisableService(ServiceController service) => ServiceHelper.ChangeStartMode(service, ServiceStartMode.Disabled);

        /// <summary>
        /// Attempts to enable a service by name.
        /// </summary>
        /// <param name="name"></param>
        public static void EnableService(string name)
        {
            var svc = new ServiceController(name);
            ServiceHelper.EnableService(svc);
            svc.Close();
        }

        /// <summary>
        /// Enabling sets the start type to Manual, not Automatic, so an enabled service still needs
        /// an explicit start.
        /// </summary>
        public static void EnableService(ServiceController service) => ServiceHelper.ChangeStartMode(service, ServiceStartMode.Manual);
    }
}
