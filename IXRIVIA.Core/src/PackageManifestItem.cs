/*
 * Holds one XML-serialized package manifest entry and detects whether its fields changed since it
 * was loaded. The Hash getter recomputes a digest of the current fields. The setter, which
 * deserialization also calls, stores the baseline that Dirty compares against. DeducePath and
 * CreateInstance then find and load the package assembly behind the entry.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace IXRIVIA.Core
{
    public class PackageManifestItem
    {
        [XmlIgnore]
        public Version Version;

        /// <summary>
        /// The serializer ignores Version itself, so this string is what gets written and read, and
        /// setting it parses through the Version constructor.
        /// </summary>
        [XmlElement("Version")]
        public string VersionAsString
        {
            get { return Version.ToString(); }
            set { Version = new Version(value); }
        }

        [XmlElement]
        public string Name { get; set; }

        [XmlElement]
        public string Description { get; set; }

        [XmlElement]
        public Guid Guid { get; set; }

        [XmlElement]
        public string Path { get; set; }

        private string m_OriginalHash = null;

        [XmlIgnore]
        public bool Dirty
        {
            // When no baseline exists yet, the first read snapshots the current hash, so Dirty
            // stays false until a field changes afterwards.
            get
            {
                if (m_OriginalHash == null)
                    m_OriginalHash = Hash;
                return Hash != m_OriginalHash;
            }
        }

        [XmlElement]
        public string Hash
        {
            // Lowercase hex SHA-256 of Name, Description, Guid, Path and version joined together,
            // recomputed on every read.
            get
            {
                lock (this)
                {
                    return string.Join("",
                        SHA256.Create()
                            .ComputeHash(Encoding.UTF8.GetBytes(Name + Description +
                                                                this.Guid.ToString() + Path + VersionAsString))
                            .Select(item => item.ToString("x2")));
                }
            }
            set
            {
                lock (this)
                {
                    m_OriginalHash = value;
                }
            }
        }

        [XmlIgnore]
        public string OriginalHash
        {
            get { return m_OriginalHash; }
        }

        /// <summary>
        /// Sets the baseline to an empty string, which a 64-character hex hash never equals, so
        /// Dirty then reads true.
        /// </summary>
        public void MarkDirty()
        {
            Hash = "";
        }

        private static string PrefetchPath { get; set; }

        static PackageManifestItem()
        {
            PrefetchPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXRIVIA Media Network", "Prefetch");
        }

        /// <summary>
        /// Uses the explicit Path only if that file exists; otherwise it builds the prefetch
        /// location, e.g. Prefetch\&lt;guid&gt;\1.2.0\package.dll for version 1.2.0.
        /// </summary>
        public string DeducePath()
        {
            if (!String.IsNullOrEmpty(Path) && File.Exists(Path))
                return Path;
            return System.IO.Path.Combine(PrefetchPath, this.Guid.ToString(), this.VersionAsString, "package.dll");
        }

        /// <summary>
        /// Creates the first type in the assembly that implements IPackage through its
        /// parameterless constructor; First throws if there is no such type.
        /// </summary>
        public IPackage CreateInstance()
        {
            return (IPackage) Activator.CreateInstance(Assembly.Load(File.ReadAllBytes(DeducePath()))
                .GetTypes().First(t => t.GetInterfaces().Contains(typeof(IPackage))));
        }
    }
}
