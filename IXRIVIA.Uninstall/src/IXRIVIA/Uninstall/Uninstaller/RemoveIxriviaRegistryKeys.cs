/*
 * Execute does all the work on a background task. Initialize does nothing, and RebootRequired is
 * always false.
 */
using System;
using System.Threading.Tasks;

using IXRIVIA.Installer.Helpers;

using Microsoft.Extensions.Logging;

using Microsoft.Win32;

namespace IXRIVIA.Uninstall.Uninstaller
{
    /// <summary>
    /// Deletes HKLM\SOFTWARE\IXRIVIA. Any failure, including a missing key, is logged as a warning
    /// and does not stop the uninstall.
    /// </summary>
    internal class RemoveIxriviaRegistryKeys : IUninstallerStep
    {
        private readonly ILogger _logger = LogManager.Factory.CreateLogger<RemoveIxriviaRegistryKeys>();

        public string Title => "remove registry keys";

        public bool RebootRequired => false;

        public Task Initialize() { return Task.CompletedTask; }

        public Task Execute() 
        {
            return Task.Run(() =>
            {
                // HKLM
                try
                {
                    _logger.LogInformation("removing IXRIVIA registry keys");

                    // Choosing the view explicitly makes a 64-bit OS use the native 64-bit
                    // registry even when the process is 32-bit. That way the key outside the
                    // WOW6432Node redirection is the one removed.
                    using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
                    {
                        // This overload throws when the key is missing, and the catch below turns
                        // that into a warning.
                        baseKey.DeleteSubKeyTree(@"SOFTWARE\IXRIVIA");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning($"failed to remove IXRIVIA registry keys; [{ex.GetType().Name}]: {ex.Message}");
                }                     
            });
        }

        public string[] Messages { get; set; } = Array.Empty<string>();
        /// <summary>
        /// All four flags start true, so the step is offered and selected without any probe.
        /// </summary>
        public bool Selected { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public bool Available { get; set; } = true;
    }
}
