/*
 * Fixed snapshot of one user account: name, group names, and enabled and locked flags. LastUpdated
 * is the UTC time of construction and Update does nothing, so a newer state needs a new object.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IXRIVIA.DeviceInfo
{
    internal class UserInfoEntry : AbstractDeviceInfoEntry
    {
        public UserInfoEntry(string name, IEnumerable<string> groups, bool enabled, bool locked)
        {
            LastUpdated = DateTime.UtcNow;
            
            Name = name;

            Groups = groups;

            Enabled = enabled;

            Locked = locked;
        }

        public override Task Update()
        {
            return Task.CompletedTask;
        }

        public DateTime LastUpdated { get; }

        public string Name { get; }

        public IEnumerable<string> Groups { get; }

        public bool Enabled { get; }

        public bool Locked { get; }
    }
}
