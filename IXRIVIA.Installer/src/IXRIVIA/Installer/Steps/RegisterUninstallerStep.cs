/*
 * Writes an uninstall record under the machine-wide Windows uninstall registry key, pointing its
 * icon and uninstall command at the uninstaller in the program files location. A missing parent
 * key throws out of the step. Any failure while opening, creating or writing the record's own
 * subkey is only logged as a warning, and installation continues without a control panel entry.
 */
using IXRIVIA.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace IXRIVIA.Installer.Steps
{
    class RegisterUninstallerStep : Installer.IInstallStep
    {
        private static readonly ILogger _logger = Helpers.LogManager.Factory.CreateLogger<RegisterUninstallerStep>();
        /// <summary>
        /// Fixed subkey name, so each run reuses and overwrites the same record instead of adding
        /// another.
        /// </summary>
        private static readonly string InstallGuid = "{b6cdac3a-145e-447d-9199-8daf8fa10baf}";

        private static readonly Assembly _entryAssembly = typeof(Program).Assembly;

        public string Title => "registering uninstaller with Windows";

        public int EstimatedSecondsRequired => 1;

        public Task Execute(Installer.IInstallStep.InstallStepProgress progressCallback)
        {
            return Task.Run(() =>
            {
                // PathResolver resolves the brace placeholder to a real folder before the path is
                // stored.
                var uninstallPath = PathResolver.ExpandPathVariables("{reachprogramfiles}\\IXRIVIA.Uninstall.exe");
                // The entry assembly's file version attribute supplies both ApplicationVersion and
                // DisplayVersion.
                var appVersion = _entryAssembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version;
                var uninstallKeyPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

                _logger.LogInformation($"writing uninstall record to '{uninstallKeyPath}\\{InstallGuid}'; targetPath={uninstallPath}, version={appVersion}");

                // Opened writable under HKEY_LOCAL_MACHINE. This lookup sits outside the try
                // below, so its failure fails the step instead of being logged as a warning.
                var uninstallKey = Registry.LocalMachine.OpenSubKey(uninstallKeyPath, true) ?? throw new Exception("Uninstall registry key not found.");

                try
                {
                    RegistryKey thisUninstallerKey = null;

                    try
                    {
                        // An existing subkey is reopened for writing; otherwise a new one is
                        // created.
                        thisUninstallerKey = uninstallKey.OpenSubKey(InstallGuid, writable: true) ?? uninstallKey.CreateSubKey(InstallGuid);

                        if (thisUninstallerKey == null)
                        {
                            throw new Exception($"unable to create uninstaller '{uninstallKeyPath}\\{InstallGuid}'");
                        }

                        thisUninstallerKey.SetValue("DisplayName", "IXRIVIA Digital Signage");
                        thisUninstallerKey.SetValue("ApplicationVersion", appVersion);
                        thisUninstallerKey.SetValue("Publisher", "IXRIVIA Media Network");
                        thisUninstallerKey.SetValue("DisplayIcon", uninstallPath);
                        thisUninstallerKey.SetValue("DisplayVersion", appVersion);
                        thisUninstallerKey.SetValue("URLInfoAbout", "http://signage-vendor.example");
                        thisUninstallerKey.SetValue("Contact", "support@signage-vendor.example");
                        // Stored as eight digits of year, month and day with no separators, taken
                        // from local time.
                        thisUninstallerKey.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                        thisUninstallerKey.SetValue("UninstallString", uninstallPath);
                    }
                    finally
                    {
                        thisUninstallerKey?.Close();
                    }
                }
                catch (Exception e)
                {
                    _logger.LogWarning($"failed to write uninstall information to registry; [{e.GetType().Name}]: {e.Message}");
                    // This failed, but we can keep on running. It just doesn't appear to be installed in the control panel.
                }
                finally
                {
                    // Disposed once the subkey work ends, whether that work succeeded or its
                    // failure was caught.
                    uninstallKey?.Dispose();
                }
            });
        }
    }
}
