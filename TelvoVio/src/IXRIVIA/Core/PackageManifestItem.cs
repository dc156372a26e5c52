/*
 * Describes one package for the XML manifest, detects edits by comparing a SHA-256 hash of its
 * fields with the hash it started from, and loads the package assembly from disk. Version must be
 * set before Hash, Dirty or serialization are used, because VersionAsString calls ToString on it.
 */
using TelvoVio.Plugins.PacMan;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace IXRIVIA.Core
{
    /// <summary>
    /// An abstraction of data that can be saved to disk and describes a package
    /// </summary>
    public class PackageManifestItem : IPackageManifestItem
    {
        private string m_OriginalHash;

        public string Name { get; set; }

        public string Description { get; set; }

        public Guid Guid { get; set; }

        public string Path { get; set; }

        [XmlIgnore()]
        public bool Dirty { get { if (m_OriginalHash == null) m_OriginalHash = Hash; return Hash != m_OriginalHash; } }

        public string Hash
        {
            get
            {
                lock (this)
                {
                    var sha256 = SHA256.Create();
                    // The hash covers name, description, Guid, path and version, joined with no
                    // separator.
                    var inputBytes = Encoding.UTF8.GetBytes(Name + Description + Guid.ToString() + Path + VersionAsString);
                    var hash = sha256.ComputeHash(inputBytes);

                    // Each byte becomes two lower-case hex digits, for example 0x0A gives "0a", so
                    // the result has 64 characters.
                    return string.Join("", hash.Select(item => { return item.ToString("x2"); }));
                }
            }

            // Hash is serialized as a public property, so loading a manifest stores the saved hash
            // here as the original.
            set
            {
                lock (this)
                {
                    m_OriginalHash = value;
                }
            }
        }

        [XmlIgnore()]
        public string OriginalHash
        {
            get { return m_OriginalHash; }
        }

        [XmlIgnore()]
        public Version Version;

        [XmlElement("Version")]
        public string VersionAsString
        {
            get { return Version.ToString(); }
            set { Version = new Version(value); }
        }

        public void MarkDirty()
        {
            // An empty original hash never equals a 64-character digest, so Dirty reports true.
            Hash = "";
        }

        private static string PrefetchPath
        {
            get; set;
        }

        static PackageManifestItem()
        {
            PrefetchPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXRIVIA Media Network", "Prefetch");
        }

        public string DeducePath()
        {
            if (!String.IsNullOrEmpty(Path) && File.Exists(Path))
                return Path;

            return System.IO.Path.Combine(PrefetchPath, Guid.ToString(), VersionAsString, "package.dll");
        }

        public IPackage CreateInstance()
        {
            // Loads the assembly from its bytes and creates the first type that implements
            // IPackage through its parameterless constructor. First throws if no type qualifies.
            return (Activator.CreateInstance(Assembly.Load(File.ReadAllBytes(DeducePath())).GetTypes().First(t => t.GetInterfaces().Contains(typeof(IXRIVIA.Core.IPackage)))) as IPackage);
        }
    }
}
