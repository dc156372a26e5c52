using IXRIVIA.Core;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace IXRIVIA.Installer.Steps
{
    /// <summary>
    /// Registers the admin service (RAS) from the deployed `RAS` folder with the service control
    /// manager, starting automatically, and starts it. A service that exists already is pointed at
    /// the deployed program instead. Failures are logged; installation carries on.
    /// </summary>
    class InstallAdminServiceStep : Installer.IInstallStep
    {
        private static readonly ILogger _logger = Helpers.LogManager.Factory.CreateLogger<InstallAdminServiceStep>();

        /// <summary>
        /// The name the uninstaller stops and deletes.
        /// </summary>
        private const string ServiceName = "RAS";

        /// <summary>
        /// sc.exe's exit code when the service is already installed.
        /// </summary>
        private const int ERROR_SERVICE_EXISTS = 1073;

        private static readonly string _scPath = Path.Combine(Environment.SystemDirectory, "sc.exe");

        public string Title => "installing IXRIVIA admin service";

        public int EstimatedSecondsRequired => 3;

        public Task Execute(Installer.IInstallStep.InstallStepProgress progressCallback)
        {
            return Task.Run(() =>
            {
                progressCallback(0);

                var servicePath = Path.Combine(PathResolver.RasPath, "TelvoVio.exe");
                var serviceArguments = $"binPath= \"\\\"{servicePath}\\\"\" start= auto DisplayName= \"IXRIVIA Remote Administration Service\"";

                try
                {
                    _logger.LogInformation($"creating system service '{ServiceName}' for '{servicePath}'");
                    var exitCode = RunServiceControl($"create {ServiceName} {serviceArguments}");
                    if (exitCode == ERROR_SERVICE_EXISTS)
                    {
                        _logger.LogInformation($"system service '{ServiceName}' exists; updating its configuration");
                        exitCode = RunServiceControl($"config {ServiceName} {serviceArguments}");
                    }
                    if (exitCode != 0)
                    {
                        throw new Exceptions.InstallerException($"sc.exe returned with exit code {exitCode}");
                    }

                    progressCallback(50);

                    _logger.LogInformation($"starting system service '{ServiceName}'");
                    RunServiceControl($"start {ServiceName}");
                }
                catch (Exception e)
                {
                    _logger.LogError($"failed to install system service '{ServiceName}'; [{e.GetType().Name}]: {e.Message}");
                }

                progressCallback(100);
            });
        }

        private static int RunServiceControl(string arguments)
        {
            var scProc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    FileName = _scPath,
                    Arguments = arguments
                }
            };

            scProc.Start();
            // sc.exe prints a few lines at most; reading both streams to the end lets it exit
            var output = scProc.StandardOutput.ReadToEnd() + scProc.StandardError.ReadToEnd();
            scProc.WaitForExit();
            _logger.LogInformation($"sc.exe {arguments.Split(' ')[0]} exited with code {scProc.ExitCode}: {output.Trim()}");
            return scProc.ExitCode;
        }
    }
}
