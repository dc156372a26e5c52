/*
 * Loads, edits and saves the package list as an XML file through XmlSerializer. CreateOrOpen is
 * the entry point: it opens an existing file, or creates and writes an empty manifest when Open
 * returns null. AddOrUpdatePackage and RemovePackage change the in-memory list under a lock on the
 * instance and return it, so calls can be chained before Save. Save writes the file only when a
 * package was removed or some item reports itself dirty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace IXRIVIA.Core
{
    [XmlRoot("PackageManifest", Namespace = "http://packages.example", IsNullable = false)]
    [XmlInclude(typeof(PackageManifestItem))]
    public class PackageManifest
    {
        public enum ReportingCode
        {
            /// <summary>
            /// BackupFailed takes the next value after UnknownException, so it is 301.
            /// </summary>
            UnknownException = 300, BackupFailed
        }

        [XmlIgnore()]
        public string ManifestPath;

        [XmlIgnore()]
        public Version PackageManagerVersion;

        [XmlArray("PackageCollection"), XmlArrayItem("Package")]
        public List<PackageManifestItem> Packages;

        public PackageManifest()
        {
            PackageManagerVersion = new Version(0, 0, 0, 0);
            Packages = new List<PackageManifestItem>();
        }

        [XmlIgnore()]
        private bool ArePackagesDirty { get; set; }

        /// <summary>
        /// The version is stored as a string element. A malformed value makes the Version
        /// constructor throw during deserialization, which XmlSerializer reports as
        /// InvalidOperationException, so Open sends it down the backup path.
        /// </summary>
        [XmlElement("Version")]
        public string VersionAsString
        {
            get { return PackageManagerVersion.ToString(); }
            set { PackageManagerVersion = new Version(value); }
        }

        public PackageManifest AddOrUpdatePackage(IPackage p)
        {
            lock (this)
            {
                // Packages are matched by Guid alone; name, path and version may differ.
                PackageManifestItem packageItem = Packages.FirstOrDefault(package => { return (package.Guid == p.Guid); });

                if (packageItem != null)
                {
                    // Updating an existing item sets no manifest flag. Save sees this change only
                    // through that item's Dirty check against its original hash.
                    packageItem.Description = p.Description;
                    packageItem.Name = p.Name;
                    packageItem.Path = p.Path;
                    packageItem.Version = p.Version;
                    return this;
                }
                else
                {
                    packageItem = new PackageManifestItem() { Name = p.Name, Guid = p.Guid, Description = p.Description, Version = p.Version, Path = p.Path };
                    // A new item is marked dirty so that adding it alone is enough to make Save
                    // write the file.
                    packageItem.MarkDirty();
                    Packages.Add(packageItem);
                }

                return this;
            }
        }

        public PackageManifest RemovePackage(IPackage p)
        {
            lock (this)
            {
                // The list is rebuilt without every entry whose Guid matches. The flag is needed
                // because no remaining item becomes dirty through a removal, and it is set even
                // when nothing matched.
                Packages = new List<PackageManifestItem>(Packages.Where(package => { return package.Guid != p.Guid; }));

                ArePackagesDirty = true;

                return this;
            }
        }

        public void Save()
        {
            lock (this)
            {
                bool dirty = ArePackagesDirty;

                if (!ArePackagesDirty)
                {
                    foreach (PackageManifestItem p in Packages)
                        if (p.Dirty)
                        {
                            dirty = true;
                            break;
                        }
                }

                if (dirty)
                {
                    // FileMode.Create overwrites an existing file, so the whole manifest is
                    // rewritten every time.
                    using (var fs = new FileStream(ManifestPath, FileMode.Create, FileAccess.Write))
                    {
                        var serializer = new XmlSerializer(typeof(PackageManifest));
                        serializer.Serialize(fs, this);
                    }
                }
            }
        }

        public static PackageManifest CreateOrOpen(string path)
        {
            return (Open(path, suppressErrors: true) ?? Create(path));
        }

        public static PackageManifest Create(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    PackageManifest manifest = new PackageManifest() { ManifestPath = path };
                    manifest.Save();
                    return manifest;
                }
            }
            catch (Exception) { }

            return null;
        }

        public static PackageManifest Open(string path)
        {
            return Open(path, suppressErrors: false);
        }

        public static PackageManifest Open(string path, bool suppressErrors)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    var serializer = new XmlSerializer(typeof(PackageManifest));
                    PackageManifest manifest = (PackageManifest)serializer.Deserialize(fs);
                    manifest.ManifestPath = path;

                    return manifest;
                }
            }
            catch (InvalidOperationException)
            {
                try
                {
                    // The file has been corrupted so we're going to rename it and blow it away
                    System.IO.File.Move(path, path + "." + DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds.ToString() + ".bak");
                }
                catch (Exception)
                {
                    // And if this throws another exception that's fine
                }

                System.IO.File.Delete(path);
                return Create(path);
            }
            catch (Exception)
            {
            }

            return null;
        }
    }
}
