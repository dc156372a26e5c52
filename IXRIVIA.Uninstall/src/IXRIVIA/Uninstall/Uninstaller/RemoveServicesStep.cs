/*
 * Deletes the application's Windows services by name through ServiceManager, one at a time on a
 * background task. Every name in the list is attempted, and a failure on one is logged as a
 * warning without stopping the rest. The step needs no setup and never asks for a reboot.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using IXRIVIA.Installer.Helpers;
using IXRIVIA.Uninstaller.Helpers;

namespace IXRIVIA.Uninstall.Uninstaller
{
    internal class RemoveServicesStep : IUninstallerStep
    {
        private static readonly ILogger _logger = LogManager.Factory.CreateLogger<RemoveServicesStep>();

        /// <summary>
        /// Services are attempted in array order, so earlier ones are already handled before later
        /// ones are tried.
        /// </summary>
        private readonly string[] _services = new string[]
                                              {
                                                  "RAS",
                                                  "RDS Watchdog Service",
                                                  "RDS Module Service Host",
                                              };

        public string Title => "remove IXRIVIA admin service";

        public bool RebootRequired => false;

        public Task Initialize()
        {
            return Task.CompletedTask;
        }

        public Task Execute()
        {
            return Task.Run(() =>
                                {
                                    foreach (var service in _services)
                                    {
                                        try
                                        {
                                            _logger.LogInformation($"deleting system service '{service}'");

                                            ServiceManager.DeleteService(service);

                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.LogWarning($"failed to remove system service '{service}'; [{ex.GetType().Name}]: {ex.Message}");
                                        }

                                    }

                                    // Returning a task makes Task.Run pick its Func<Task>
                                    // overload, which unwraps this completed task, so Execute's
                                    // task finishes when the loop does.
                                    return Task.CompletedTask;
                                });
        }

        /// <summary>
        /// Full path to sc.exe in the system directory, built once per process.
        /// </summary>
        private static readonly string _scPath = Path.Combine(Environment.SystemDirectory, "sc.exe");

        public string[] Messages { get; set; } = Array.Empty<string>();
        public bool Selected { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public bool Available { get; set; } = true;
    }
}
