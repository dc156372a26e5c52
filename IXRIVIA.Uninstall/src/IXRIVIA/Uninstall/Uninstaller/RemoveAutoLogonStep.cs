/*
 * Undoes the application's automatic sign-in setup. Execute first resets the shell to explorer.exe
 * in the own hive of each user listed in the cached dedicated_users JSON. It then clears the
 * machine-wide Winlogon auto-logon values and the DefaultPassword LSA secret. Each registry and
 * LSA action has its own try/catch, so one failure is logged and the remaining actions still run.
 * Initialize does nothing, and the step starts out available, enabled and selected.
 */
using System;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;
using Microsoft.Win32;

using IXRIVIA.Uninstall.Helpers;

using Newtonsoft.Json;

using IXRIVIA.Installer.Helpers;

namespace IXRIVIA.Uninstall.Uninstaller
{
    internal class RemoveAutoLogonStep : IUninstallerStep
    {
        public string Title => "remove auto-logon configuration";

        public string[] Messages { get; set; } = Array.Empty<string>();

        public bool Selected { get; set; } = true;

        public bool Enabled { get; set; } = true;

        public bool Available { get; set; } = true;

        public bool RebootRequired => false;

        private readonly ILogger _logger = LogManager.Factory.CreateLogger<RemoveAutoLogonStep>();

        public Task Initialize()
        {
            return Task.CompletedTask;
        }

        public Task Execute()
        {
            return Task.Run(() =>
            {
                // restore HKCU\...\Winlogon\Shell to explorer.exe for every user that was configured as dedicated;
                // we must revert this BEFORE wiping the autoLogon* keys: once those are cleared the next reboot
                // won't sign the user in and we would no longer know whose hive needs to be repaired
                RestoreDedicatedUserShells();

                // Opens HKLM in the view that matches the operating system's bitness, so the
                // native Winlogon key is used even from a 32-bit process; the subkey is opened
                // writable because the actions below modify it.
                using (var baseKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
                using (var winlogon = baseKey.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\winlogon", true))
                {
                    // clean up the application's auto-login records, setting all of the registry keys
                    // used for auto-login to their default value
                    foreach (var (label, action) in new(string, Action)[]
                    {
                        ("delete 'DefaultPassword' LSA data", () => new LsaUtil(@"DefaultPassword").ClearSecret()),
                        ("clear 'AutoLogonSID' value", () => winlogon.SetValue(@"AutoLogonSID", "", RegistryValueKind.String)),
                        ("clear 'DefaultUserName' value", () => winlogon.SetValue(@"DefaultUserName", "", RegistryValueKind.String)),
                        ("set 'AutoAdminLogon' value to 0", () => winlogon.SetValue(@"AutoAdminLogon", 0, RegistryValueKind.DWord)),
                        ("delete 'DefaultDomainName' value", () => winlogon.DeleteValue(@"DefaultDomainName"))
                    })
                    {
                        // The action lambdas capture winlogon and run here, inside the using
                        // block, while the key is still open. For example, if DefaultDomainName is
                        // absent, DeleteValue throws ArgumentException, which is logged as a
                        // warning.
                        try
                        {
                            _logger.LogInformation($"running action '{label}'");

                            action();
                        }
                        catch (Exception e)
                        {
                            _logger.LogWarning($"action `{label}` failed; [{e.GetType().Name}]: {e.Message}");
                        }
                    }
                }
            });
        }

        // best-effort: must not throw, otherwise the rest of the cleanup chain gets skipped
        private void RestoreDedicatedUserShells()
        {
            try
            {
                var json = NamedValueCache.Instance.GetValue("dedicated_users");
                if (string.IsNullOrEmpty(json))
                {
                    _logger.LogInformation("no dedicated_users key found; skipping shell restoration");
                    return;
                }

                // The value must be a JSON array of user names: for example, ["user1","user2"]
                // gives two hive updates. A JSON null yields an empty array and no work, while
                // malformed JSON is caught by the outer handler.
                var users = JsonConvert.DeserializeObject<string[]>(json) ?? Array.Empty<string>();
                foreach (var username in users)
                {
                    try
                    {
                        _logger.LogInformation($"restoring shell to explorer.exe for dedicated user '{username}'");
                        // The inner try isolates each user, so when one hive cannot be loaded or
                        // written the failure is logged and the loop moves on to the next name.
                        Helpers.RegistryLoader.OperateOnUserRegistry(username, hive =>
                        {
                            // CreateSubKey opens the Winlogon key writable and creates it if the
                            // hive lacks it, so the Shell value has a key to be written to.
                            using (var winlogon = hive.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", true))
                            {
                                winlogon.SetValue(@"Shell", "explorer.exe", RegistryValueKind.String);
                            }
                        });
                    }
                    catch (Exception e)
                    {
                        _logger.LogWarning($"failed to restore shell for user '{username}'; [{e.GetType().Name}]: {e.Message}");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning($"RestoreDedicatedUserShells failed; [{e.GetType().Name}]: {e.Message}");
            }
        }
    }
}
