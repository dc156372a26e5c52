/*
 * Registers the signage executable to start whenever any user logs on to Windows. The step writes
 * a string value under the machine-wide Run key in HKLM. The command is the resolved program path
 * in quotes, followed by `--persist`. The work runs on the thread pool and reports progress 0 at
 * start and 100 after the write. Writing to HKLM needs administrative rights, and any registry
 * error surfaces through the returned Task.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using IXRIVIA.Core;

using System;
using System.Threading.Tasks;

namespace IXRIVIA.Installer.Steps
{
    internal class ConfigureAutoLaunchStep : Installer.IInstallStep
    {
        private static readonly ILogger _logger = IXRIVIA.Installer.Helpers.LogManager.Factory.CreateLogger<ConfigureAutoLaunchStep>();

        public string Title { get { return "configuring Windows auto-launch settings"; } }

        public int EstimatedSecondsRequired { get { return 1; } }

        /// <summary>
        /// Returns the Task immediately. Callers observe completion or failure by awaiting it.
        /// </summary>
        public Task Execute(Installer.IInstallStep.InstallStepProgress progressCallback)
        {
            return Task.Run(() => {

                // initialize progress
                progressCallback(0);

                // resolve the executable's absolute path
                var executablePath = PathResolver.ExpandPathVariables("{reachprogramfiles}\\IXRIVIA.DigitalSignage.exe");

                // wrap the path with quotes
                var executableCommand = $"\"{executablePath}\" --persist";

                // connect to the registry view matching the operating system's bitness
                using(var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
                {
                    // open key
                    using (var subKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                    {
                        // set key to our executable command
                        _logger.LogInformation($"setting registry value 'IXRIVIA Digital Signage' in key SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run ({baseKey.View}) to '{executableCommand}'");
                        // The value name is fixed, so running the step again overwrites the same
                        // entry instead of adding a second one. The quotes keep a path containing
                        // spaces from being split.
                        subKey.SetValue("IXRIVIA Digital Signage", executableCommand, RegistryValueKind.String);

                        // report progress
                        progressCallback(100);
                    }
                }
            });
        }
    }
}
