/*
 * Runs the installer. It sets up WinForms rendering and logging, then settles the command-line
 * options and stops with exit code 1 if that fails. Next it seeds the `base_url_api` and
 * `branding` keys in NamedValueCache when they are missing. It then builds an Installer from a
 * fixed list of steps, where each optional step is chosen by an option flag, plus a logging
 * watcher and an optional WinForms watcher, and runs it. Logging is shut down on both the success
 * and failure paths before the process exits with 0 or 1.
 */
using System;
using System.Windows.Forms;


using Microsoft.Extensions.Logging;

using IXRIVIA.Installer.Helpers;

namespace IXRIVIA.Installer
{
    internal class Program
    {
        private static ILogger _logger;

        [STAThread]
        private static int Main(string[] args)
        {
            // Both WinForms settings have to be applied before any window is created, and the
            // WinFormInstallerWatcher and the failure message box both come later.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            _logger = Helpers.LogManager.Factory.CreateLogger<Program>();

            // use commandline.parser to parse [ and merge with persisted settings ]
            var options = new OptionsManager(args);
            // A false result ends the run before the cache is touched or any step is built, so
            // nothing is installed.
            if (!options.SettleOptions())
            {
                return 1;
            }
            // Options are logged in redacted form so credentials do not get into the log.
            _logger.LogDebug("effective options: {@options}", options.Options?.AsRedacted());

            // we must ensure that certain crucial [ rootstore ] values exist. if they do not, we create them before
            // we progress
            var _ = NamedValueCache.Instance.GetValue("base_url_api");
            // GetValue returns null only when the key is absent from the cache, so an existing
            // `base_url_api.key` file with an empty value counts as present and is not replaced by
            // Configuration.BASE_URL_API.
            if (NamedValueCache.Instance.GetValue("base_url_api") == null)
            {
                _logger.LogDebug("NamedValueCache key `base_url_api` not found; setting to default value");
                NamedValueCache.Instance.SetValue("base_url_api", Configuration.BASE_URL_API);
            }

            // Branding is seeded from BrandingManager's serialized config; if that throws, the
            // error is logged and installation continues without a `branding` key.
            if (NamedValueCache.Instance.GetValue("branding") == null)
            {
                _logger.LogDebug("NamedValueCache key `branding` not found; setting default branding");
                try
                {
                    NamedValueCache.Instance.SetValue("branding", IXRIVIA.Branding.BrandingManager.Instance.GetBrandingConfigSerialized());
                }
                catch (Exception e)
                {
                    // suppress errors ... ?
                    _logger.LogError($"Failed to set branding: {e.Message}");
                }
            }

            try
            {
                // An optional step is null when its flag opts out. For example, the auto-launch
                // step is built only when an auto-login user is given and NoAutoLaunch is false,
                // and the dedicated-users step only when DedicatedUsers has at least one entry.
                // The WinForms watcher is null under NoUI.
                new Installer.Installer(
                    new Installer.IInstallStep[] {
                        options.Options.SkipVcredist ? null : new Steps.InstallVcRedistStep(),
                        new Steps.RegisterUninstallerStep(),
                        options.Options.NoTeamviewer ? null : new Steps.InstallRemoteSupportStep(),
                        new Steps.DeployFilesStep(),
                        new Steps.InstallAdminServiceStep(),
                        new Steps.RegisterPresenterStep(),
                        new Steps.CreateDeployAgentScheduledTaskStep(),
                        new Steps.ConfigureSoftwareSettingsStep(options.Options),
                        options.Options.ShouldCreateSignageUser() ? new Steps.CreateSignageUserStep(options.Options) : null,
                        options.Options.ShouldCreateAdminUser() ? new Steps.CreateAdminUserStep(options.Options) : null,
                        options.Options.ShouldConfigureAutoLaunch() ? new Steps.ConfigureAutoLaunchStep() : null,
                        options.Options.ShouldConfigureDedicatedUsers() ? new Steps.ConfigureDedicatedUsersStep(options.Options) : null,
                        options.Options.ShouldConfigureAutoLogon() ? new Steps.ConfigureAutoLogonStep(options.Options) : null,
                        new Steps.CreateDesktopShortcutsStep(),
                        options.Options.NoRestart ? null : new Steps.RebootStep(options.Options)
                    },
                    new Installer.IInstallWatcher[] {
                        new Installer.LoggerInstallerWatcher(),
                        // don't enable winforms UI when --no-ui is passed; also, we don't support UI on
                        // linux
                        options.Options.NoUI ? null : new Installer.WinFormInstallerWatcher()
                    }
                ).Run();
            }
            catch (Exception e)
            {
                // Any exception from building or running the installer lands here, and only the
                // exception type name and message are logged.
                _logger.LogError($"installtion of IXRIVIA Digital Signage failed; [{e.GetType().Name}]: {e.Message}");
                // don't change user's preferences regarding UI usage ...
                if (options.Options?.NoUI == false)
                {
                    // This is reached only when Options is non-null and NoUI is false, because a
                    // null Options makes the lifted comparison false and no box is shown.
                    var brand = IXRIVIA.Branding.BrandingManager.Instance.GetTitle();
                    MessageBox.Show(
                        $"Installation of {brand} Digital Signage failed. Please contact {brand} support for assistance installing this product",
                        "Installation Failed",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error
                    );
                }
                // Logging is shut down before Environment.Exit ends the process with code 1.
                LogManager.Shutdown();
                Environment.Exit(1);
                return 1;
            }

            // On the success path the same shutdown runs, followed by exit code 0.
            IXRIVIA.Installer.Helpers.LogManager.Shutdown();
            Environment.Exit(0);
            return 0;
        }
    }
}
