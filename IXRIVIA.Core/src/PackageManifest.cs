/*
 * Holds the package list and package-manager version that are serialized to and from the manifest
 * XML file with XmlSerializer. Add, update and remove change the in-memory list under a lock on
 * the instance and return it, so callers chain Save, which writes the file only when something is
 * marked dirty. CreateOrOpen tries Open and falls back to Create. Open moves an unparsable file
 * aside and recreates it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Linq;
using System.Xml.Serialization;

namespace IXRIVIA.Core
{
    [XmlRoot("PackageManifest", Namespace = "http://signage.example", IsNullable = false)]
    [XmlInclude(typeof(PackageManifestItem))]
    public class PackageManifest
    {
        public enum ReportingCode
        {
            UnknownException = 300,
            BackupFailed = 301,
        }

        /// <summary>
        /// Set only by RemovePackage. It is not serialized, so a freshly loaded manifest starts
        /// clean.
        /// </summary>
        [XmlIgnore]
        private bool ArePackagesDirty { get; set; }

        [XmlIgnore] public string ManifestPath;

        [XmlIgnore] public Version PackageManagerVersion;

        [XmlElement("Version")]
        public string VersionAsString
        {
            get { return PackageManagerVersion.ToString(); }
            set { PackageManagerVersion = new Version(value); }
        }
        
        [XmlArray("PackageCollection")]
        [XmlArrayItem("Package")]
        public List<PackageManifestItem> Packages;

        public PackageManifest()
        {
            PackageManagerVersion = new Version(0,0,0,0);
            Packages = new List<PackageManifestItem>();
        }

        public PackageManifest AddOrUpdatePackage(IPackage p)
        {
            lock (this)
            {
                // Packages are matched by Guid only. An updated existing item marks nothing dirty
                // here, so Save writes it only if the item itself reports Dirty.
                var package = Packages.FirstOrDefault(item => item.Guid == p.Guid);
                if (package != null)
                {
                    package.Description = p.Description;
                    package.Name = p.Name;
                    package.Path = p.Path;
                    package.Version = p.Version;
                }
                else
                {
                    package = new PackageManifestItem()
                    {
                        Name = p.Name,
                        Guid = p.Guid,
                        Description = p.Description,
                        Version = p.Version,
                        Path = p.Path
                    };
                    package.MarkDirty();
                    Packages.Add(package);
                }
                return this;
            }
        }

        public PackageManifest RemovePackage(IPackage p)
        {
            lock (this)
            {
                // Builds a new list rather than editing in place, so a list handed out earlier is
                // unchanged. The manifest is marked dirty even when no Guid matched.
                Packages = new List<PackageManifestItem>(Packages.Where(package => package.Guid != p.Guid));
                ArePackagesDirty = true;
                return this;
            }
        }

        /// <summary>
        /// Writes when a removal happened or when any item reports Dirty; otherwise the file is
        /// left untouched.
        /// </summary>
        public void Save()
        {
            lock (this)
            {
                bool packagesDirty = ArePackagesDirty;
                if (!ArePackagesDirty)
                {
                    foreach (var package in Packages)
                    {
                        if (package.Dirty)
                        {
                            packagesDirty = true;
                            break;
                        }
                    }
                }

                if (packagesDirty)
                {
                    // FileMode.Create truncates an existing file before the new XML is written.
                    using (var outStream = new FileStream(ManifestPath, FileMode.Create, FileAccess.Write))
                    {
                        var serializer = new XmlSerializer(typeof(PackageManifest));
                        serializer.Serialize(outStream, this);
                    }
                }
            }
        }

        public static PackageManifest CreateOrOpen(string path)
        {
            // Any failure inside Open gives null, which falls through to Create.
            return Open(path, true) ?? Create(path);
        }

        public static PackageManifest Create(string path)
        {
	        try
	        {
                if (!File.Exists(path))
                {
                    var manifest = new PackageManifest()
                    {
                        ManifestPath = path
                    };
                    // A fresh manifest has no dirty flag and no items, so this Save writes
                    // nothing. The file first appears on the first save with changes.
                    manifest.Save();
                    return manifest;
                }
            }
	        catch (Exception e)
	        {
                
	        }
            // Null when the file already exists or creation threw.
            return null;
        }

        public static PackageManifest Open(string path)
        {
            return Open(path, false);
        }

        public static PackageManifest Open(string path, bool suppressErrors)
        {
            try
            {
                using (var inStream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    var serializer = new XmlSerializer(typeof(PackageManifest));
                    var manifest = (PackageManifest) serializer.Deserialize(inStream);
                    manifest.ManifestPath = path;
                    return manifest;
                }
            }
            catch (InvalidOperationException e)
            {
                try
                {
                    // XmlSerializer reports malformed XML as InvalidOperationException. The bad
                    // file is kept as path.<seconds since 1970>.bak.
                    File.Move(path, path + "." + DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds.ToString() + ".bak");
                }
                catch (Exception e1)
                {
                }

                // Removes the file when the move failed; after a successful move there is no file
                // left to delete.
                File.Delete(path);
                return Create(path);
            }
            catch (Exception e)
            {
            }

            // Reached on other exceptions, such as a missing file.
            return null;
        }

    }
}
