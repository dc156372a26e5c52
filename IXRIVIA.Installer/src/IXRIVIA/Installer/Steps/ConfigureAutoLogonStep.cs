using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using IXRIVIA.Installer.CLI;
using IXRIVIA.Installer.Helpers;
using System;
using System.Threading.Tasks;

namespace IXRIVIA.Installer.Steps
{
    /// <summary>
    /// Makes Windows log on to the `--auto-login-user` account at start-up: the Winlogon values
    /// `AutoAdminLogon`, `DefaultUserName` and `DefaultDomainName`, and its password as the LSA
    /// secret `DefaultPassword` rather than as plain text in the registry.
    /// </summary>
    class ConfigureAutoLogonStep : Installer.IInstallStep
    {
        private static readonly ILogger _logger = LogManager.Factory.CreateLogger<ConfigureAutoLogonStep>();

        private readonly Options _options;

        public ConfigureAutoLogonStep(Options options)
        {
            _options = options;
        }

        public string Title => "configuring Windows auto-logon";

        public int EstimatedSecondsRequired => 1;

        public Task Execute(Installer.IInstallStep.InstallStepProgress progressCallback)
        {
            return Task.Run(() =>
            {
                progressCallback(0);

                var userName = _options.AutoLoginUser;
                // a local account logs on to this machine
                var domain = string.IsNullOrEmpty(_options.AutoLoginDomain) ? Environment.MachineName : _options.AutoLoginDomain;
                var password = Passwords.Choose(userName, _options.AutoLoginPassword, _options.AutoLoginUseSecurePassword, _options.AutoLoginUseDefaultPassword);

                // On a 64-bit OS the 64-bit view is chosen, so a 32-bit process writes the real
                // Winlogon key and not its redirected copy.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
                using (var winlogon = baseKey.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon"))
                {
                    _logger.LogInformation($"configuring auto-logon for user '{userName}'");
                    winlogon.SetValue("DefaultUserName", userName, RegistryValueKind.String);
                    winlogon.SetValue("DefaultDomainName", domain, RegistryValueKind.String);

                    progressCallback(33);

                    _logger.LogInformation("storing auto-logon password as LSA secret 'DefaultPassword'");
                    new IXRIVIA.Uninstall.Helpers.LsaUtil("DefaultPassword").SetSecret(password);

                    progressCallback(66);

                    winlogon.SetValue("AutoAdminLogon", "1", RegistryValueKind.String);
                }

                progressCallback(100);
            });
        }
    }
}
