/*
 * Stops three fixed system services in order through ServiceManager.StopService. A failure is
 * logged as a warning and the loop continues, so one service that cannot be stopped does not block
 * the others. The work runs synchronously on the caller's thread, and Execute returns an already
 * completed task.
 */
using System;
using System.Threading.Tasks;
using IXRIVIA.Installer.Helpers;
using IXRIVIA.Uninstaller;
using IXRIVIA.Uninstaller.Helpers;
using Microsoft.Extensions.Logging;

namespace IXRIVIA.Uninstall.Uninstaller
{
    internal class TerminateServicesStep : IUninstallerStep
    {
        private readonly ILogger _logger = LogManager.Factory.CreateLogger<TerminateServicesStep>();
        /// <summary>
        /// The names are passed to StopService unchanged, in this order.
        /// </summary>
        private readonly string[] _services = {
            "RAS",
            "RDS Watchdog Service",
            "RDS Module Service Host"
        };

        public string Title => "terminate IXRIVIA admin services";
        public string[] Messages { get; set; } = Array.Empty<string>();
        public bool Selected { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public bool Available { get; set; } = true;
        public bool RebootRequired => false;

        public Task Initialize()
        {
            return Task.CompletedTask;
        }

        public Task Execute()
        {
            foreach (string service in _services)
            {
                _logger.LogInformation($"stopping system service '{service}'");
                try
                {
                    ServiceManager.StopService(service);
                }
                catch (Exception exception)
                {
                    _logger.LogWarning($"failed to stop system service {service}; [{exception.GetType().Name}]: {exception.Message}");
                }
            }
            return Task.CompletedTask;
        }
    }
}
