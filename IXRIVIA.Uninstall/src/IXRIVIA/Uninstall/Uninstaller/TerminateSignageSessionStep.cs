/*
 * Ends signage sessions in two stages on a thread-pool task. First it runs IXRIVIA.Launcher.exe
 * from the program-files directory with "terminate both" and waits up to 10 seconds. Then it kills
 * every process whose ID is recorded in a .pid file under the run directory. The second stage runs
 * even if the launcher is missing, fails or times out. All failures are logged as warnings and
 * never thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using IXRIVIA.Core;
using IXRIVIA.Installer.Helpers;

namespace IXRIVIA.Uninstall.Uninstaller
{
    internal class TerminateSignageSessionStep : IUninstallerStep
    {
        private static readonly ILogger _logger = LogManager.Factory.CreateLogger<TerminateSignageSessionStep>();

        public string Title => "terminate signage sessions";
        public string[] Messages { get; set; } = [];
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
            return Task.Run(() =>
            {
                string launcherPath = Path.Combine(PathResolver.IxriviaProgramFiles, "IXRIVIA.Launcher.exe");
                if (File.Exists(launcherPath))
                {
                    try
                    {
                        _logger.LogInformation("running 'IXRIVIA.Launcher terminate both'");
                        // Without the shell and without a window, the launcher runs as a hidden
                        // child process with these arguments.
                        ProcessStartInfo startInfo = new(launcherPath, "terminate both")
                        {
                            UseShellExecute = false,
                            CreateNoWindow = true
                        };
                        // Start can return null, which skips the wait. The wait gives up after
                        // 10000 ms even if the launcher is still running, and the launcher is left
                        // running in that case.
                        Process.Start(startInfo)?.WaitForExit(10000);
                    }
                    catch (Exception exception)
                    {
                        _logger.LogWarning($"IXRIVIA.Launcher terminate failed; [{exception.GetType().Name}]: {exception.Message}");
                    }
                }
                else
                {
                    _logger.LogWarning($"IXRIVIA.Launcher.exe not found at '{launcherPath}'; skipping graceful terminate");
                }

                // Runs after the launcher attempt on every path, killing anything the graceful
                // terminate left running.
                this.KillProcessesFromPidFiles();
            });
        }

        private void KillProcessesFromPidFiles()
        {
            string runPath = PathResolver.RunPath;
            if (!Directory.Exists(runPath))
            {
                _logger.LogInformation($"run path '{runPath}' does not exist; skipping pid file cleanup");
                return;
            }
            // Only .pid files directly in the run directory are read. Each file is handled on its
            // own, so one bad file does not stop the rest.
            foreach (string pidFile in Directory.GetFiles(runPath, "*.pid"))
            {
                try
                {
                    PidFile pid = PidFile.Load(pidFile);
                    using Process process = Process.GetProcessById(pid.ProcessId);
                    _logger.LogInformation($"killing process {process.ProcessName} (pid={pid.ProcessId}) from '{pidFile}'");
                    // Kill is not followed by a wait, so the process may still be exiting when the
                    // step finishes.
                    process.Kill();
                }
                catch (Exception exception)
                {
                    _logger.LogWarning($"failed to kill process from '{pidFile}'; [{exception.GetType().Name}]: {exception.Message}");
                }
            }
        }
    }
}
