using Microsoft.Extensions.Logging;
using IXRIVIA.Installer.CLI;
using IXRIVIA.Installer.Helpers;
using System;
using System.Threading.Tasks;

namespace IXRIVIA.Installer.Steps
{
    /// <summary>
    /// Creates the unprivileged local account that signage runs under (`--create-user`) with the
    /// chosen password, and records it as `InstallerCreatedUser` so the uninstaller removes it. An
    /// account that exists already is left as it is and not recorded. Failures are logged;
    /// installation carries on.
    /// </summary>
    class CreateSignageUserStep : Installer.IInstallStep
    {
        private static readonly ILogger _logger = LogManager.Factory.CreateLogger<CreateSignageUserStep>();

        private readonly Options _options;

        public CreateSignageUserStep(Options options)
        {
            _options = options;
        }

        public string Title => "creating signage user account";

        public int EstimatedSecondsRequired => 3;

        public Task Execute(Installer.IInstallStep.InstallStepProgress progressCallback)
        {
            return Task.Run(() =>
            {
                progressCallback(0);

                var userName = _options.CreateUser;

                try
                {
                    if (Users.UserExists(userName))
                    {
                        _logger.LogInformation($"user '{userName}' already exists; leaving it as it is");
                    }
                    else
                    {
                        var password = Passwords.Choose(userName, _options.CreateUserPassword, _options.CreateUserUseSecurePassword, _options.CreateUserUseDefaultPassword);

                        progressCallback(33);

                        _logger.LogInformation($"creating user '{userName}'");
                        CreateUser(userName, password);
                        IxriviaRegistry.SetRegistryValue("InstallerCreatedUser", userName);
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError($"failed to create user '{userName}'; [{e.GetType().Name}]: {e.Message}");
                }

                progressCallback(100);
            });
        }

        /// <summary>
        /// Kept apart from Execute, so that a runtime without the account-management library fails
        /// here, inside the step's try, and not when the step itself is compiled.
        /// </summary>
        private static void CreateUser(string userName, string password)
        {
            Users.CreateNewUser(userName, password, new[] { "Users" });
        }
    }
}
