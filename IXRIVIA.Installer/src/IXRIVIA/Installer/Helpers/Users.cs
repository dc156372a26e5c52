/*
 * Creates and looks up local machine accounts through System.DirectoryServices.AccountManagement,
 * and adds accounts to local groups through the WinNT directory provider. CreateAdminUser calls
 * CreateNewUser with the Administrators group, and CreateNewUser saves the account before passing
 * each group to AddUserToLocalGroup. Lookups go through GetUser, which turns any exception into
 * null, so a failed lookup and a missing account look the same to callers. Each lookup opens a
 * fresh machine PrincipalContext.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Globalization;

namespace IXRIVIA.Installer.Helpers
{
    internal class Users
    {
        private static readonly ILogger _logger = LogManager.Factory.CreateLogger<Users>();

        public static PrincipalContext GetPrincipalContext()
        {
            return (new PrincipalContext(ContextType.Machine));
        }

        /// <summary>
        /// FindByIdentity returns null for an unknown name; any exception it throws is swallowed
        /// and also gives null.
        /// </summary>
        private static UserPrincipal GetUser(string username)
        {
            try
            {
                return (UserPrincipal.FindByIdentity(GetPrincipalContext(), username));
            }
            catch (Exception) { }
            return (null);
        }

        public static bool UserExists(string username)
        {
            return GetUser(username) != null;
        }

        /// <summary>
        /// attempts to add the user to the given local group
        /// </summary>
        public static bool AddUserToLocalGroup(
            string userName,
            string groupName
        )
        {
            // Declared outside the try so the finally block can dispose it on every path,
            // including the early false return.
            DirectoryEntry grp = null;
            _logger.LogInformation($"adding user '{userName}' to group '{groupName}'");
            try
            {
                grp = new DirectoryEntry(string.Format(CultureInfo.CurrentUICulture, "WinNT://{0}/{1},group", Environment.MachineName, groupName));
                // If reading SchemaClassName throws, the catch below returns false; an entry that
                // binds but whose class is not group, compared ignoring case, also returns false.
                if (grp == null || string.IsNullOrEmpty(grp.SchemaClassName) || String.Compare(grp.SchemaClassName, "group", true, CultureInfo.CurrentUICulture) != 0)
                {
                    _logger.LogInformation($"failed to add user '{userName}' to group '{groupName}'; reason=could not look up group '{groupName}' or directory entry was not of the correct type");
                    return false;
                }

                string userPath = string.Format(CultureInfo.CurrentUICulture, "WinNT://{0},user", userName);
                _logger.LogInformation($"adding user '{userName}' to group '{groupName}' via directory object method 'Add'");
                // Errors from the Add call surface as exceptions and end in the catch, so this
                // method reports failure by returning false rather than throwing.
                grp.Invoke("Add", new object[] { userPath });
                _logger.LogInformation("committing directory entry");
                grp.CommitChanges();

                _logger.LogInformation($"successfully added user '{userName}' to group '{groupName}'");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError($"failed to add user '{userName}' to group '{groupName}'; [{ex.GetType().Name}]: {ex.Message}");
                return false;
            }
            finally
            {
                grp?.Dispose();
            }
        }

        public static UserPrincipal CreateNewUser(string sUserName, string sPassword, string[] initialGroups)
        {
            // An existing account is returned as found, with its password and group memberships
            // left unchanged.
            if (GetUser(sUserName) == null)
            {
                // create new user
                UserPrincipal newUser;

                try
                {
                    // attempt to fix missing RegisteredOwner/RegisteredOrganization values in registry
                    foreach (RegistryView view in new RegistryView[] { RegistryView.Registry32, RegistryView.Registry64 })
                    {
                        using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", true))
                        {
                            if (string.IsNullOrEmpty(key.GetValue("RegisteredOwner") as string))
                            {
                                _logger.LogInformation(@"setting missing SOFTWARE\Microsoft\Windows NT\CurrentVersion value 'RegisteredOwner' to 'default'");
                                key.SetValue("RegisteredOwner", "default");
                            }
                            if (string.IsNullOrEmpty(key.GetValue("RegisteredOrganization") as string))
                            {
                                _logger.LogInformation(@"setting missing SOFTWARE\Microsoft\Windows NT\CurrentVersion value 'RegisteredOrganization' to 'default'");
                                key.SetValue("RegisteredOrganization", "default");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning($"failed to apply RegisteredOwner/RegisteredOrganization remediation; [{ex.GetType().Name}]: {ex.Message}");
                }

                _logger.LogInformation($"creating local machine principal context and user principal for '{sUserName}'");
                newUser = new UserPrincipal(GetPrincipalContext());
                newUser.Name = sUserName;
                // The password is set before Save, so a password the local policy rejects throws
                // here and no account is created; such exceptions get to the caller.
                newUser.SetPassword(sPassword);
                newUser.PasswordNeverExpires = true;
                _logger.LogInformation("saving new user principal");
                newUser.Save();
                _logger.LogInformation($"adding new user principal to {initialGroups.Length} group(s)");
                // Groups are added only after Save, since the account must exist first.
                // AddUserToLocalGroup logs and returns false on failure and its result is ignored,
                // so a group that cannot be joined does not stop creation.
                foreach (string groupName in initialGroups)
                {
                    try
                    {
                        AddUserToLocalGroup(sUserName, groupName);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning($"failed to add user '{sUserName}' to group '{groupName}'; [{ex.GetType().Name}]: {ex.Message}");
                    }
                }
                _logger.LogInformation($"finished creating user '{sUserName}'");

                return newUser;
            }
            else
            {
                return GetUser(sUserName);
            }
        }

        /// <summary>
        /// True whenever CreateNewUser returns a principal, which includes an account that already
        /// existed; for example, an existing non-admin user of that name gives true without being
        /// added to Administrators. A password the local policy rejects, or a failed Save, is
        /// logged and gives false.
        /// </summary>
        public static bool CreateAdminUser(string username, string password)
        {
            try
            {
                return CreateNewUser(username, password, new string[] { "Administrators" }) != null;
            }
            catch (Exception e)
            {
                _logger.LogWarning($"failed to create user '{username}'; [{e.GetType().Name}]: {e.Message}");
            }

            return false;
        }
    }
}
