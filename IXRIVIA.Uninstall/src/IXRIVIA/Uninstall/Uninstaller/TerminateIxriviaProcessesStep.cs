/*
 * Force-kills every running process that has one of five fixed names. Execute starts one retry
 * loop per name concurrently and completes when all five loops finish. Each loop makes five
 * passes: it kills the instances it finds, waits up to 60 seconds for each to exit, then pauses 10
 * seconds. The step therefore takes at least 50 seconds even when nothing is running. Failures are
 * logged as warnings and never thrown.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Polyfills;

using IXRIVIA.Installer.Helpers;

namespace IXRIVIA.Uninstall.Uninstaller
{
    internal class TerminateIxriviaProcessesStep : IUninstallerStep
    {

        private static readonly ILogger _logger = LogManager.Factory.CreateLogger<TerminateIxriviaProcessesStep>();
        /// <summary>
        /// Names without the .exe extension, which is the form GetProcessesByName matches.
        /// </summary>
        private static readonly string[] _processNames = { "IXRIVIA.Launcher", "IXRIVIA.Presenter", "IXRIVIA.DeployAgent", "IXRIVIA.DigitalSignage", "IXRIVIA.AutoUpdate" };

        public string Title => "terminate IXRIVIA processes";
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
            return Task.WhenAll(_processNames.Select((name) =>
            {
                return this.KillWithRetriesAsync(name);
            }));
        }

        private async Task KillWithRetriesAsync(string processName)
        {
            // Repeated passes also catch instances that appear after an earlier pass has run.
            for (int retry = 0; retry < 5; retry++)
            {
                Process[] processes = Process.GetProcessesByName(processName);
                // Each Process object is disposed after it has been handled.
                foreach (Process process in processes) using (process)
                {
                    try
                    {
                        _logger.LogInformation($"killing process {process.ProcessName} (pid={process.Id})");
                        process.Kill();
                        using CancellationTokenSource cts = new(TimeSpan.FromSeconds(60));
                        // If the process has not exited after 60 seconds, the cancellation throws,
                        // the catch below logs it, and the loop moves to the next process.
                        await process.WaitForExitAsync(cts.Token);
                    }
                    catch (System.Exception exception)
                    {
                        _logger.LogWarning($"failed to kill {process.ProcessName} (pid={process.Id}); [{exception.GetType().Name}]: {exception.Message}");
                    }
                }
                // The delay also follows the final pass, so five passes always take at least 5 ×
                // 10 = 50 seconds.
                await Task.Delay(TimeSpan.FromSeconds(10));
            }
        }
    }
}
