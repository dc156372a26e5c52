/*
 * Deletes the machine-wide Run entry named IXRIVIA Digital Signage, which Windows starts at
 * sign-in. Initialize marks the step available only when that value exists, and Execute deletes
 * it, logging failures instead of throwing them.
 */
using System;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;
using Microsoft.Win32;

using IXRIVIA.Installer.Helpers;

namespace IXRIVIA.Uninstall.Uninstaller
{
    internal class RemoveAutoRunConfigurationStep : IUninstallerStep
    {
        public string Title => "remove autorun configuration";

        public string[] Messages { get; set; } = Array.Empty<string>();

        public bool Selected { get; set; } = true;

        public bool Enabled { get; set; } = true;

        public bool Available { get; set; } = true;

        private static readonly ILogger _logger = LogManager.Factory.CreateLogger<RemoveAutoRunConfigurationStep>();

        private const string RunKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValueName = "IXRIVIA Digital Signage";

        public bool RebootRequired => false;

        public Task Initialize()
        {
            return Task.Run(() =>
            {
                using var key = Registry.LocalMachine.OpenSubKey(RunKeyPath, false);
                // A missing Run key yields null through ?., so Available is false both when the
                // key is absent and when the value is absent.
                Available = key?.GetValue(RunValueName) != null;
            });
        }

        public Task Execute()
        {
            return Task.Run(() =>
            {
                try
                {
                    // Registry.LocalMachine uses the process's default registry view, unlike the
                    // explicitly chosen view in RemoveAutoLogonStep.
                    using var key = Registry.LocalMachine.OpenSubKey(RunKeyPath, true);

                    if (key == null)
                    {
                        _logger.LogWarning($"registry key '{RunKeyPath}' not found");
                        return;
                    }

                    _logger.LogInformation($"deleting value '{RunValueName}' from '{RunKeyPath}'");
                    // Passing false means a value that is already gone is not treated as an error.
                    key.DeleteValue(RunValueName, false);
                }
                catch (Exception e)
                {
                    _logger.LogError($"failed to remove autorun entry; [{e.GetType().Name}]: {e.Message}");
                }
            });
        }
    }
}
