/*
 * Removes Windows services in two calls that the caller makes in turn: StopService through
 * ServiceController, then DeleteService through the service control manager API. Every native
 * handle opened is closed in a finally block, with the service handle closed before the manager's
 * handle.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace IXRIVIA.Uninstaller.Helpers
{
    /// <summary>
    /// Stops and deletes Windows services by name; failures are thrown to the caller.
    /// </summary>
    internal static class ServiceManager
    {
        /// <summary>
        /// Connect access on the manager is enough to open a single service; DELETE is the only
        /// right requested on the service itself.
        /// </summary>
        private const uint SC_MANAGER_CONNECT = 0x0001;
        private const uint DELETE = 0x00010000;
        /// <summary>
        /// WaitForStatus throws a timeout exception if the service has not stopped within this
        /// time, and that exception reaches the caller.
        /// </summary>
        private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(30);

        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr scManager, string serviceName, uint desiredAccess);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DeleteService(IntPtr service);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        /// <summary>
        /// Stops the service and waits up to 30 seconds for it; a stopped service is left alone.
        /// </summary>
        public static void StopService(string name)
        {
            // The constructor does not check the name; reading Status throws
            // InvalidOperationException for a service that does not exist.
            using var service = new ServiceController(name);
            if (service.Status != ServiceControllerStatus.Stopped)
            {
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, StopTimeout);
            }
        }

        /// <summary>
        /// Marks the service for deletion; the control manager removes it once it has stopped.
        /// </summary>
        public static void DeleteService(string name)
        {
            // Null machine and database names select the local machine's active database.
            IntPtr scManager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
            if (scManager == IntPtr.Zero)
            {
                // The error code is read straight after the failed call, which SetLastError = true
                // makes possible.
                throw new Win32Exception(Marshal.GetLastWin32Error(), "cannot open the service control manager");
            }
            try
            {
                IntPtr service = OpenService(scManager, name, DELETE);
                if (service == IntPtr.Zero)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), $"cannot open service '{name}'");
                }
                try
                {
                    if (!DeleteService(service))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error(), $"cannot delete service '{name}'");
                    }
                }
                finally
                {
                    // Closed even when deletion fails; a service marked for deletion stays in
                    // place while handles to it remain open.
                    CloseServiceHandle(service);
                }
            }
            finally
            {
                CloseServiceHandle(scManager);
            }
        }
    }
}
