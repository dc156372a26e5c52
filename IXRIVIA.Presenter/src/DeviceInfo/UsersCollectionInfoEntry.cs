/*
 * Lists the machine's user accounts with their group memberships from WMI, refreshing at most
 * every five minutes on a background task. Each refresh first walks Win32_GroupUser to map user
 * names to group names, then walks Win32_UserAccount and turns each account into a UserInfoEntry
 * with its groups and flags. The finished array replaces the previous one in one assignment.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace IXRIVIA.DeviceInfo
{
    internal class UsersCollectionInfoEntry : AbstractDeviceInfoEntry, IEnumerable<UserInfoEntry>
    {
        private static readonly TimeSpan UpdateInterval = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Pulls the quoted Name value out of a WMI object path: for
        /// Win32_Group.Domain="PC",Name="Users" the name group is Users. A path without Name="..."
        /// fails to match.
        /// </summary>
        private static readonly Regex _groupUserCapture = new Regex(@",?Name=""(?<name>.*?)""(?:,|$)", RegexOptions.Compiled);
        
        private IEnumerable<UserInfoEntry> _users = Array.Empty<UserInfoEntry>();

        private DateTime _lastUpdated = DateTime.MinValue;

        public override object Serialize()
        {
            return _users.Select(user => user.Serialize());
        }

        public override Task Update()
        {

            return Task.Run(() =>
            {
                if (DateTime.UtcNow - _lastUpdated < UpdateInterval)
                {
                    return;
                }

                // Stamped before the WMI queries, so a refresh that throws keeps the old list and
                // is not retried for five minutes.
                _lastUpdated = DateTime.UtcNow;
                
                var userGroupMap = new Dictionary<string, List<string>>();
                
                // The options ask for a forward-only, non-rewindable enumeration, so each
                // collection can be walked only once.
                using (var managementClass = new ManagementClass("Win32_GroupUser"))
                using (var managementObjectCollection = managementClass.GetInstances(new EnumerationOptions
                       {
                           ReturnImmediately = true,
                           Rewindable = false,
                           DirectRead = true,
                           EnumerateDeep = false
                       }))
                {
                    foreach (var managementObject in managementObjectCollection.Cast<ManagementObject>())
                    {
                        using (managementObject)
                        {
                            var groupMatch = _groupUserCapture.Match(managementObject.GetManagementObjectEntryOrDefault<string>("GroupComponent", ""));
                            var userMatch = _groupUserCapture.Match(managementObject.GetManagementObjectEntryOrDefault<string>("PartComponent", ""));

                            // Links whose group or member path has no Name are skipped. The map is
                            // keyed by the bare user name, so same-named accounts in different
                            // domains share one list.
                            if (groupMatch.Success && userMatch.Success)
                            {
                                var groupName = groupMatch.Groups["name"].Value;

                                var userName = userMatch.Groups["name"].Value;

                                if (!userGroupMap.ContainsKey(userName))
                                {
                                    userGroupMap.Add(userName, new List<string>());
                                }

                                userGroupMap[userName].Add(groupName);
                            }
                        }
                    }
                }

                using (var managementClass = new ManagementClass("Win32_UserAccount"))
                using (var managementObjectCollection = managementClass.GetInstances(new EnumerationOptions
                       {
                           ReturnImmediately = true,
                           Rewindable = false,
                           DirectRead = true,
                           EnumerateDeep = false
                       }))
                {
                    // ToArray runs the Select here, while the collection is still open and before
                    // the inner using disposes each account object; a lazy sequence would be read
                    // after disposal.
                    _users = managementObjectCollection
                        .Cast<ManagementObject>()
                        .Select(userAccount =>
                        {
                            using (userAccount)
                            {
                                var name = userAccount.GetManagementObjectEntryOrDefault<string>("Name");

                                var disabled = userAccount.GetManagementObjectEntryOrDefault("Disabled", false);

                                var locked = userAccount.GetManagementObjectEntryOrDefault("Lockout", false);

                                // Enabled is the inverse of WMI's Disabled flag; a user with no
                                // group links gets an empty list.
                                return new UserInfoEntry(name, userGroupMap.ContainsKey(name) ? userGroupMap[name] : new List<string>(), !disabled, locked);
                            }
                        })
                        .ToArray();
                }
            });
        }

        public IEnumerator<UserInfoEntry> GetEnumerator()
        {
            return _users.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _users.GetEnumerator();
        }
    }
}
