/*
 * Removes the product's Add/Remove Programs entry, the HKLM Uninstall key named by a fixed GUID.
 * Initialize marks the step Available only when that key exists. Execute deletes the key with all
 * its subkeys on a thread-pool task and logs any failure as an error instead of throwing.
 */
using System;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;
using Microsoft.Win32;

using IXRIVIA.Installer.Helpers;

namespace IXRIVIA.Uninstall.Uninstaller
{
    internal class UnpublishProductStep : IUninstallerStep
    {
        private const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{b6cdac3a-145e-447d-9199-8daf8fa10baf}";

        private static readonly ILogger _logger = LogManager.Factory.CreateLogger<UnpublishProductStep>();

        public string Title => "unregister product";
        public string[] Messages { get; set; } = Array.Empty<string>();
        public bool Selected { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public bool Available { get; set; } = true;
        public bool RebootRequired => false;

        public Task Initialize()
        {
            return Task.Run(() =>
            {
                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(UninstallKeyPath, false);
                this.Available = key != null;
            });
        }

        public Task Execute()
        {
            return Task.Run(() =>
            {
                try
                {
                    _logger.LogInformation($"deleting ARP registry key '{UninstallKeyPath}'");
                    // The false argument means a key that has already disappeared causes no
                    // exception.
                    Registry.LocalMachine.DeleteSubKeyTree(UninstallKeyPath, false);
                }
                catch (Exception exception)
                {
                    // Logged rather than rethrown, so a failed delete does not fail the step's
                    // task.
                    _logger.LogError($"failed to delete ARP registry key; [{exception.GetType().Name}]: {exception.Message}");
                }
            });
        }
    }
}
