// Stand-in for System.Management (WMI): the objects, their properties and the collections the
// searcher returns. Values come from WmiProvider, which reads this machine's own data.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    /// <summary>The exception WMI raises for a bad query or an unknown property.</summary>
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    /// <summary>Options of an enumeration; kept but not needed by an in-memory answer.</summary>
    public class EnumerationOptions
    {
        public bool ReturnImmediately { get; set; } = true;
        public bool Rewindable { get; set; } = true;
        public bool DirectRead { get; set; }
        public bool EnumerateDeep { get; set; }
        public int BlockSize { get; set; } = 1;
    }

    /// <summary>One property of a WMI object.</summary>
    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    /// <summary>The properties of a WMI object, in the order the query selected them.</summary>
    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly List<PropertyData> _properties;

        internal PropertyDataCollection(List<PropertyData> properties)
        {
            _properties = properties;
        }

        public int Count => _properties.Count;

        public PropertyData this[string propertyName] =>
            _properties.FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            ?? throw new ManagementException("Not found");

        public IEnumerator<PropertyData> GetEnumerator() => _properties.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _properties.GetEnumerator();
    }

    /// <summary>A WMI object: a class name and its properties.</summary>
    public class ManagementBaseObject : IDisposable
    {
        internal ManagementBaseObject(string className, List<PropertyData> properties, object source)
        {
            ClassName = className;
            Properties = new PropertyDataCollection(properties);
            Source = source;
        }

        internal string ClassName { get; }

        /// <summary>The machine item the object was made from; associations follow it.</summary>
        internal object Source { get; }

        public PropertyDataCollection Properties { get; }

        public object this[string propertyName] => Properties[propertyName].Value;

        public object GetPropertyValue(string propertyName) => this[propertyName];

        /// <summary>
        /// Dispose does nothing in this stub, whereas System.Management releases the underlying WMI
        /// object here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>A WMI instance; walks associations to related instances.</summary>
    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string className, List<PropertyData> properties, object source)
            : base(className, properties, source)
        {
        }

        /// <summary>
        /// Only relatedClass and relationshipClass are used in this stub; the qualifiers, roles,
        /// classDefinitionsOnly and options are ignored, whereas System.Management passes all of
        /// them on to WMI.
        /// </summary>
        public ManagementObjectCollection GetRelated(string relatedClass, string relationshipClass,
            string relationshipQualifier, string relatedQualifier, string relatedRole, string thisRole,
            bool classDefinitionsOnly, EnumerationOptions options)
        {
            return new ManagementObjectCollection(WmiProvider.Related(this, relatedClass, relationshipClass));
        }
    }

    /// <summary>A WMI class by name; lists its instances.</summary>
    public class ManagementClass : ManagementObject
    {
        private readonly string _path;

        /// <summary>
        /// The namespace before the last ':' is dropped, so the class is always looked up among
        /// WmiProvider's classes, whereas System.Management binds to the named namespace.
        /// </summary>
        public ManagementClass(string path)
            : base(path, new List<PropertyData>(), null)
        {
            // "root\cimv2:Win32_Foo" and "Win32_Foo" name the same class
            _path = path.Substring(path.LastIndexOf(':') + 1);
        }

        public ManagementObjectCollection GetInstances() => GetInstances(new EnumerationOptions());

        /// <summary>
        /// options is ignored in this stub, whereas System.Management applies it to the
        /// enumeration.
        /// </summary>
        public ManagementObjectCollection GetInstances(EnumerationOptions options)
        {
            return new ManagementObjectSearcher($"SELECT * FROM {_path}").Get();
        }
    }

    /// <summary>The result of a query.</summary>
    public class ManagementObjectCollection : ICollection, IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects)
        {
            _objects = objects.ToList();
        }

        public int Count => _objects.Count;

        public bool IsSynchronized => false;

        public object SyncRoot => this;

        public void CopyTo(Array array, int index) => ((ICollection) _objects).CopyTo(array, index);

        public ManagementObjectEnumerator GetEnumerator() => new ManagementObjectEnumerator(_objects);

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly List<ManagementObject> _objects;
            private int _index = -1;

            internal ManagementObjectEnumerator(List<ManagementObject> objects)
            {
                _objects = objects;
            }

            public ManagementBaseObject Current => _objects[_index];

            object IEnumerator.Current => Current;

            public bool MoveNext() => ++_index < _objects.Count;

            public void Reset() => _index = -1;

            public void Dispose()
            {
            }
        }
    }

    /// <summary>Runs a WQL SELECT against the classes WmiProvider answers.</summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString)
        {
            _queryString = queryString;
        }

        /// <summary>
        /// scope is ignored in this stub, so every query runs against this machine, whereas
        /// System.Management connects to the named scope, which may be another namespace or
        /// machine.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString)
            : this(queryString)
        {
        }

        public ManagementObjectSearcher(string scope, string queryString, EnumerationOptions options)
            : this(queryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            var query = WqlQuery.Parse(_queryString);
            return new ManagementObjectCollection(WmiProvider.Instances(query.ClassName)
                .Where(query.Matches)
                .Select(query.Project));
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Converts WMI's DMTF date text ("yyyyMMddHHmmss.ffffff+UUU").</summary>
    public static class ManagementDateTimeConverter
    {
        /// <summary>
        /// The date and time must all be digits here, so DMTF text with asterisks for unknown
        /// fields throws, whereas System.Management accepts those asterisks.
        /// </summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            var local = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff",
                Globalization.CultureInfo.InvariantCulture);
            var offsetMinutes = int.Parse(dmtfDate.Substring(21));
            return new DateTimeOffset(local, TimeSpan.FromMinutes(offsetMinutes)).LocalDateTime;
        }

        public static string ToDmtfDateTime(DateTime date)
        {
            var offset = TimeZoneInfo.Local.GetUtcOffset(date);
            var minutes = (int) offset.TotalMinutes;
            return date.ToString("yyyyMMddHHmmss.ffffff", Globalization.CultureInfo.InvariantCulture)
                   + (minutes < 0 ? "-" : "+") + Math.Abs(minutes).ToString("000");
        }
    }
}
