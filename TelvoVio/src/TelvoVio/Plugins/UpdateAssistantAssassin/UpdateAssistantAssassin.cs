/*
 * Background plugin that keeps the Windows 10 Update Assistant from running on this machine unless
 * configuration turns it off. Every few minutes it scans all processes and kills those whose
 * process name or image file name matches the upgrader or update assistant executables. It repeats
 * the scan until a pass finds nothing, then deletes the two folders those tools use. Failures on
 * single processes, kills and folder deletes are logged and skipped, so one failure does not stop
 * the rest of the pass. The full image path comes from the native QueryFullProcessImageName call
 * rather than from Process.MainModule.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using IXRIVIA.DigitalSignage.Configuration;
using TelvoVio.Core;

namespace TelvoVio.Plugins.UpdateAssistantAssassin
{
    class UpdateAssistantAssassin : BackgroundService, IRasPlugin
    {
        private readonly ILogger _logger;

        /// <summary>
        /// Native call that writes the full executable path of a process into the builder and
        /// updates the size argument.
        /// </summary>
        [DllImport("Kernel32.dll")]
        static extern bool QueryFullProcessImageName([In] IntPtr hProcess, [In] uint dwFlags, [Out] StringBuilder lpExeName, [In, Out] ref uint lpdwSize);

        public UpdateAssistantAssassin(ILogger<UpdateAssistantAssassin> logger)
        {
            this._logger = logger;
        }
        public string Name => "UpdateAssistantAssassin";
        public Version Version => new Version(1, 0, 0, 0);
        public IEnumerable<Delegate> QueryInvocableMethods() => Array.Empty<Delegate>();

        /// <summary>
        /// The configuration check runs once at start, so changing it later has no effect until the
        /// service restarts.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            if (RuntimeConfiguration.Instance.DisableUpdateAssistantAssassin)
            {
                _logger.LogInformation("UpdateAssistantAssassin is disabled by configuration; will not eliminate Windows Update Assistant");
                return;
            }

            // The first pass waits 22 seconds, and every later pass waits 5 minutes.
            TimeSpan delay = TimeSpan.FromSeconds(22);
            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(delay); // big initial delay
                delay = TimeSpan.FromMinutes(5); // smaller delays as time goes on
                try
                {
                    // Exceed maximum count of Win10UpgraderApp cycles until subsequent runs are 
                    // no-op'd via the exist check
                    bool keepGoing = false;
                    // Each pass is a complete scan, and the loop stops on the first pass that
                    // finds nothing, with at most 10 scans. For example, if matches turn up on
                    // scans one and two but not on scan three, exactly three scans run. The
                    // assignment inside the condition carries the result out of the empty loop
                    // body.
                    for (int i = 0; i < 10 && (keepGoing = this.FindAndTerminateWindows10UpgraderApp()); ++i)
                    {

                    }

                    // Folders are removed only after the kill passes, so files are less likely to
                    // be locked by a running process.
                    this.TryDeleteFolder(Environment.ExpandEnvironmentVariables(@"%SystemDrive%\Windows10Upgrade"));
                    this.TryDeleteFolder(Environment.ExpandEnvironmentVariables(@"%SystemDrive%\Windows\UpdateAssistant"));
                }
                catch (Exception ex)
                {
                    // Only exceptions that escape the kill passes end up here. The next pass still
                    // runs after the usual delay.
                    _logger.LogWarning($"failed to remove Windows Update Assistant; [{ex.GetType().Name}]: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Returns true if any matching process was seen on this scan, even when killing it failed.
        /// This keeps the caller's retry loop going.
        /// </summary>
        private bool FindAndTerminateWindows10UpgraderApp()
        {
            bool found = false;
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    string path = GetMainModuleFileName(process, out bool pathSuccess);
                    // The name is lowered before the comparison, so matching does not depend on
                    // letter case.
                    bool imageIsUpgraderApp = pathSuccess && new FileInfo(path).Name.ToLower() == "windows10upgraderapp.exe";
                    bool imageIsUpdateAssistant = pathSuccess && new FileInfo(path).Name.ToLower() == "windows10updateassistant.exe";
                    // A process counts as a match if either its process name or the file name of
                    // its image path matches. This means a match is still possible when the path
                    // could not be read.
                    bool isUpgradeProcess = (!string.IsNullOrEmpty(process.ProcessName) && process.ProcessName.ToLower() == "windows10upgraderapp") | imageIsUpgraderApp;
                    bool isUpdateProcess = (!string.IsNullOrEmpty(process.ProcessName) && process.ProcessName.ToLower() == "windows10updateassistant") | imageIsUpdateAssistant;
                    if (isUpgradeProcess || isUpdateProcess)
                    {
                        found = true;
                        try
                        {
                            _logger.LogInformation($"killing Windows10UpgraderApp with pid {process.Id}");
                            process.Kill();
                            // Waits up to five seconds for the process to end, so the next scan is
                            // less likely to see the same process again.
                            process.WaitForExit(5000);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning($"failed to terminate Windows10UpgraderApp process with pid {process.Id}; [{ex.GetType().Name}]: {ex.Message}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors from reading process details are expected for processes this account
                    // cannot inspect, so they are logged only at debug level.
                    _logger.LogDebug($"failed to acquire process details for pid {process.Id}; [{ex.GetType().Name}]: {ex.Message}");
                }
            }

            return found;
        }

        /// <summary>
        /// Deletes the folder and everything in it if it exists. Any error is logged and swallowed.
        /// </summary>
        private void TryDeleteFolder(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    _logger.LogInformation($"deleting Update Assistant folder at " + path);
                    Directory.Delete(path, true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"failed to delete folder {path}; [{ex.GetType().Name}]: {ex.Message}");
            }
        }

        /// <summary>
        /// On failure the return value is an error description, not a path, so callers must check
        /// success before using it as a file name.
        /// </summary>
        private static string GetMainModuleFileName(Process process, out bool success)
        {
            try
            {
                var fileNameBuilder = new StringBuilder(4096);
                uint bufferSize = (uint)fileNameBuilder.Capacity + 1;
                // Reading process.Handle can throw for processes that have exited or cannot be
                // opened, which the catches below turn into success = false.
                string path = QueryFullProcessImageName(process.Handle, 0, fileNameBuilder, ref bufferSize) ? fileNameBuilder.ToString() : null;
                success = !string.IsNullOrEmpty(path);
                return path;
            }
            catch (Win32Exception ex)
            {
                success = false;
                return $"Win32Exception: [{ex.NativeErrorCode.ToString()}] {ex.Message}";
            }
            catch (InvalidOperationException ex)
            {
                success = false;
                return $"InvalidOperationException: {ex.Message}";
            }
        }
    }
}
