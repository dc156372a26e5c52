/*
 * Removes the local Windows account whose name the installer stored in the registry value
 * InstallerCreatedUser. Initialize reads that name, checks it against the local user list and the
 * logged-on users, and from that sets Available, Enabled, Selected and Messages. Execute reads the
 * name again on its own, binds to the machine's WinNT account container and deletes the matching
 * entry. Execute does not look at Selected or at what Initialize found.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using IXRIVIA.Installer.Helpers;
using IXRIVIA.Uninstall.Helpers;
using IXRIVIA.Uninstaller.Helpers;

namespace IXRIVIA.Uninstall.Uninstaller
{
    internal class DeleteSignageUserStep : IUninstallerStep
    {
        public string Title => "remove signage user";

        public string[] Messages { get; set; } = Array.Empty<string>();

        public bool Selected { get; set; }

        public bool Enabled { get; set; }

        public bool Available { get; set; } = true;

        public bool RebootRequired => false;

        private readonly ILogger _logger = LogManager.Factory.CreateLogger<DeleteSignageUserStep>();

        public Task Initialize()
        {
            return Task.Run(() =>
            {
                var installerCreatedUserName = IxriviaRegistry
                    .GetRegistryValueOrDefault<string>("InstallerCreatedUser", null);

                // Short-circuits on a missing or empty name, so the user list is only queried when
                // a name exists; the name is lowercased before the lookup.
                var doesUserExist = !string.IsNullOrEmpty(installerCreatedUserName)
                    && UserList.GetLocalUserList().Contains(installerCreatedUserName?.ToLower());

                var isUserLoggedOn = !string.IsNullOrEmpty(installerCreatedUserName)
                    && UserList.GetLoggedOnUsers().Contains(installerCreatedUserName?.ToLower());

                _logger.LogInformation($"installerCreatedUserName: {installerCreatedUserName}, " +
                    $"doesUserExist: {doesUserExist}, " +
                    $"isUserLoggedOn: {isUserLoggedOn}");

                // Available only reflects whether a name was recorded, while Enabled and Selected
                // share one value that is true just when the account exists and is not logged on.
                // Example: an existing, logged-on account gives Available true, Enabled and
                // Selected false, and the message below.
                Available = !string.IsNullOrEmpty(installerCreatedUserName);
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
                    .GetRegistryValueOrDefault<string>("InstallerCreatedUser", null);

                if (!string.IsNullOrEmpty(installerCreatedUserName))
                {
                    try
                    {
                        var directoryName = "WinNT://" + Environment.MachineName;
                        var machineDirectoryEntry = new DirectoryEntry(directoryName);
                        var machineDirectoryList = machineDirectoryEntry.Children;

                        var userEntry = machineDirectoryList.Find(installerCreatedUserName);

                        _logger.LogInformation($"attempting to delete user {installerCreatedUserName} from directory '{directoryName}'");

                        machineDirectoryList.Remove(userEntry);
                    }
                    catch (Exception e)
                    {
                        // Failures are logged and swallowed, so the returned task completes
                        // normally even when the account was not removed.
                        _logger.LogError($"failed to remove user '{installerCreatedUserName}'; [{e.GetType().Name}]: {e.Message}");
                    }
                }
            });
        }
    }
}
