/*
 * Runs on the thread pool and reports progress at 0, 33 and 100. The account name comes from
 * `--create-admin-user`, and the password comes from Passwords.Choose over the three password
 * options. Every exception ends in the log, so the returned task always completes and the progress
 * still reaches 100.
 */
using Microsoft.Extensions.Logging;
using IXRIVIA.Installer.CLI;
using IXRIVIA.Installer.Helpers;
using System;
using System.Threading.Tasks;

namespace IXRIVIA.Installer.Steps
{
    /// <summary>
    /// Creates the local administrator account (`--create-admin-user`) with the chosen password,
    /// and records it as `InstallerCreatedAdminUser` so the uninstaller removes it. An account that
    /// exists already is left as it is and not recorded. Failures are logged; installation carries
    /// on.
    /// </summary>
    class CreateAdminUserStep : Installer.IInstallStep
    {
        private static readonly ILogger _logger = LogManager.Factory.CreateLogger<CreateAdminUserStep>();

        private readonly Options _options;

        public CreateAdminUserStep(Options options)
        {
            _options = options;
        }

        public string Title => "creating administrator account";

        public int EstimatedSecondsRequired => 3;

        public Task Execute(Installer.IInstallStep.InstallStepProgress progressCallback)
        {
            return Task.Run(() =>
            {
                progressCallback(0);

                var userName = _options.CreateAdminUser;

                try
                {
                    // The account is checked before a password is chosen, so an existing account
                    // never needs any password option.
                    if (Users.UserExists(userName))
                    {
                        _logger.LogInformation($"user '{userName}' already exists; leaving it as it is");
                    }
                    else
                    {
                        var password = Passwords.Choose(userName, _options.CreateAdminUserPassword, _options.CreateAdminUserUseSecurePassword, _options.CreateAdminUserUseDefaultPassword);

                        progressCallback(33);

                        _logger.LogInformation($"creating administrator '{userName}'");
                        if (Users.CreateAdminUser(userName, password))
                        {
                            // The name is recorded only when creation reports success; when it
                            // returns false the registry value is not written.
                            IxriviaRegistry.SetRegistryValue("InstallerCreatedAdminUser", userName);
                        }
                        else
                        {
                            _logger.LogError($"failed to create administrator '{userName}'");
                        }
                    }
                }
                catch (Exception e)
                {
                    // Only the exception's type name and message are logged; the stack is dropped
                    // and the failure goes no further.
                    _logger.LogError($"failed to create administrator '{userName}'; [{e.GetType().Name}]: {e.Message}");
                }

                progressCallback(100);
            });
        }
    }
}
