/*
 * Removes the local administrator account that the installer recorded in the registry value
 * InstallerCreatedAdminUser, following the same two-phase flow as DeleteSignageUserStep.
 * Initialize decides whether the step is offered and preselected from three checks: whether the
 * name exists, whether the account exists and whether it is logged on. Execute reads the name
 * again and deletes the account through the WinNT provider for the local machine.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using IXRIVIA.Installer.Helpers;
using IXRIVIA.Uninstall.Helpers;
using IXRIVIA.Uninstaller.Helpers;

namespace IXRIVIA.Uninstall.Uninstaller
{
    internal class RemoveAdminUserStep : IUninstallerStep
    {
        public string Title => "remove admin user";

        public string[] Messages { get; set; } = Array.Empty<string>();

        public bool Selected { get; set; }

        /// <summary>
        /// Starts as true, but Initialize overwrites it with the same value it assigns to Selected.
        /// </summary>
        public bool Enabled { get; set; } = true;

        public bool Available { get; set; } = true;

        public bool RebootRequired => false;

        private readonly ILogger _logger = LogManager.Factory.CreateLogger<RemoveAdminUserStep>();

        public Task Initialize()
        {
            return Task.Run(() =>
            {
                var installerCreatedUserName = IxriviaRegistry
                    .GetRegistryValueOrDefault<string>("InstallerCreatedAdminUser", null);

                var doesUserExist = !string.IsNullOrEmpty(installerCreatedUserName)
                    && UserList.GetLocalUserList().Contains(installerCreatedUserName?.ToLower());

                var isUserLoggedOn = !string.IsNullOrEmpty(installerCreatedUserName)
                    && UserList.GetLoggedOnUsers().Contains(installerCreatedUserName?.ToLower());

                _logger.LogInformation($"installerCreatedUserName: {installerCreatedUserName}, " +
                    $"doesUserExist: {doesUserExist}, " +
                    $"isUserLoggedOn: {isUserLoggedOn}");

                Available = !string.IsNullOrEmpty(installerCreatedUserName);
                // Chained assignment: Enabled and Selected both become true only for an existing
                // account with no active logon, and an empty name makes both false.
                Enabled = Selected = doesUserExist && !isUserLoggedOn;

                if (isUserLoggedOn)
                {
                    Messages = new[] { $"Cannot remove '{installerCreatedUserName}' because the user is currently logged on." };
                }
            });
        }

        public Task Execute()
        {
            return Task.Run(() =>
            {
                var installerCreatedUserName = IxriviaRegistry
                    .GetRegistryValueOrDefault<string>("InstallerCreatedAdminUser", null);

                if (!string.IsNullOrEmpty(installerCreatedUserName))
                {
                    try
                    {
                        // The WinNT path for the machine name binds to the local computer's
                        // account container, whose Children collection holds the entries that Find
                        // and Remove work on.
                        var directoryName = "WinNT://" + Environment.MachineName;
                        var machineDirectoryEntry = new DirectoryEntry(directoryName);
                        var machineDirectoryList = machineDirectoryEntry.Children;

                        var userEntry = machineDirectoryList.Find(installerCreatedUserName);

                        _logger.LogInformation($"attempting to delete user {installerCreatedUserName} from directory '{directoryName}'");

                        machineDirectoryList.Remove(userEntry);
                    }
                    catch (Exception e)
                    {
                        // Errors are only logged, so a failed deletion does not fault the task.
                        _logger.LogError($"failed to remove user '{installerCreatedUserName}'; [{e.GetType().Name}]: {e.Message}");
                    }
                }
            });
        }
    }
}
