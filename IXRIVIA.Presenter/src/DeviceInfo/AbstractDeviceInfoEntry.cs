/*
 * Base for device-info entries: subclasses refresh their data in Update, and Serialize turns each
 * public instance property into a dictionary entry. A property that holds another entry is
 * replaced by that entry's own Serialize output, so a tree of entries becomes nested dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IXRIVIA.DeviceInfo
{
    internal abstract class AbstractDeviceInfoEntry
    {
        public abstract Task Update();
        public virtual object Serialize()
        {
            var entry = new Dictionary<string, object>();
            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            var absType = typeof(AbstractDeviceInfoEntry);
            foreach (var prop in properties)
            {
                // The key is the property name with its first letter lowercased, e.g. HostFqdn
                // becomes hostFqdn.
                var key = prop.Name[0].ToString().ToLower() + prop.Name.Substring(1);
                var value = prop.GetValue(this);
                // A null property value is stored as null, even when its type is an entry type.
                if (value != null && absType.IsAssignableFrom(prop.PropertyType))
                {
                    entry.Add(key, ((AbstractDeviceInfoEntry) value).Serialize());
                }
                else
                {
                    entry.Add(key, value);
                }
            }
            return entry;
        }
    }
}
