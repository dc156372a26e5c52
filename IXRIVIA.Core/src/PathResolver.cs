/*
 * Resolves the fixed folders the program stores data in and expands brace tokens inside path
 * strings. The static constructor picks the storage root once, preferring an ixrivia.store folder
 * at the root of a ready fixed or removable drive. It then creates that root and its run, versions
 * and queues subfolders. The derived path properties recompute from RootStoragePath on each read,
 * so they follow whichever root was chosen. ExpandPathVariables replaces each {name} token with
 * one of these folders, a time stamp, a special folder or an environment variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Text.RegularExpressions;

namespace IXRIVIA.Core
{
    public class PathResolver
    {
        public static string RootStoragePath { get; private set; }

        public static string IxriviaProgramFiles
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "IXRIVIA Digital Signage"); }
        }

        public static string AssetCachePath { get { return System.IO.Path.Combine(RootStoragePath, "assets2"); } }

        public static string RunPath { get { return System.IO.Path.Combine(RootStoragePath, "run"); } }

        public static string VerPath { get { return System.IO.Path.Combine(RootStoragePath, "versions"); } }

        public static string QueuePath { get { return Path.Combine(RootStoragePath, "queues"); } }

        public static string RasPath { get { return Path.Combine(IxriviaProgramFiles, "RAS"); } }

        public static string RasPluginPath { get { return System.IO.Path.Combine(RasPath, "plugins"); } }

        public static string DeploymentCacheBase
        {
            get { return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "IXRIVIA Media Network"); }
        }

        public static string PackageManifestPath { get { return System.IO.Path.Combine(DeploymentCacheBase, "packages.xml"); } }

        public static string PacManDatabasePath { get { return System.IO.Path.Combine(DeploymentCacheBase, "pacman.db"); } }

        public static string PackagePrefetchBasePath { get { return System.IO.Path.Combine(DeploymentCacheBase, "Prefetch"); } }

        /// <summary>
        /// The lazy match takes each brace pair separately, so "{run}\{datestamp}.log" yields two
        /// tokens rather than one token spanning both.
        /// </summary>
        private static readonly Regex _expandPattern = new Regex("{.*?}", RegexOptions.IgnoreCase);

        static PathResolver()
        {
            // Default root, which stays in place when no drive has a store folder or the drive
            // scan throws.
            RootStoragePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ixrivia.store");

            try
            {
                var drives = DriveInfo.GetDrives();
                List<DirectoryInfo> storeDrives = new List<DirectoryInfo>();
                foreach (var info in drives)
                {
                    // Only ready drives are probed, and only fixed or removable ones; network,
                    // optical and other drive types are ignored.
                    if (info.IsReady)
                        if (info.DriveType == DriveType.Removable || info.DriveType == DriveType.Fixed)
                        {
                            if (Directory.Exists(Path.Combine(info.RootDirectory.FullName, "ixrivia.store")))
                            {
                                storeDrives.Add(info.RootDirectory);
                            }
                        }
                }

                if (storeDrives.Count > 0)
                {
                    // Sorting by root name makes the choice repeatable when several drives have a
                    // store, e.g. D:\ is picked over E:\.
                    storeDrives.Sort((a, b) => a.FullName.CompareTo(b.FullName));
                    RootStoragePath = Path.Combine(storeDrives[0].FullName, "ixrivia.store");
                }
            }
            catch (Exception e)
            {
                
            }

            // The access rule is added only when this call creates the root; a folder that already
            // exists keeps its permissions.
            try
            {
                if (!Directory.Exists(RootStoragePath))
                {
                    Directory.CreateDirectory(RootStoragePath);
                    var dirInfo = new DirectoryInfo(RootStoragePath);
                    DirectorySecurity sec = dirInfo.GetAccessControl();
                    // InheritOnly means the rule applies to files and subfolders created inside
                    // the root, not to the root folder itself.
                    sec.AddAccessRule(new FileSystemAccessRule("everyone",
                        FileSystemRights.ReadData | FileSystemRights.WriteData | FileSystemRights.AppendData |
                        FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes |
                        FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes |
                        FileSystemRights.Delete | FileSystemRights.ReadPermissions,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.InheritOnly, AccessControlType.Allow));
                    dirInfo.SetAccessControl(sec);
                }
            }
            catch (Exception e)
            {

            }


            // Each subfolder gets its own try block so one failure does not stop the others;
            // errors are swallowed and the path properties still return the paths.
            try
            {
                if (!Directory.Exists(RunPath))
                {
                    Directory.CreateDirectory(RunPath);
                }
            }
            catch (Exception e)
            {
            }

            try
            {
                if (!Directory.Exists(VerPath))
                {
                    Directory.CreateDirectory(VerPath);
                }
            }
            catch (Exception e)
            {
            }

            try
            {
                if (!Directory.Exists(QueuePath))
                {
                    Directory.CreateDirectory(QueuePath);
                }
            }
	        catch (Exception e)
	        {
                
	        }
        }

        /// <summary>
        /// Called for each brace match; recognised keywords are compared case-insensitively after
        /// the braces are stripped.
        /// </summary>
        private static readonly MatchEvaluator _expandEvaluator = m =>
        {
            var key = m.Value.Substring(1, m.Value.Length - 2);

            switch (key.ToLower())
            {
                case "reachprogramfiles":
                    return IxriviaProgramFiles;
                case "rootstoragepath":
                    return RootStoragePath;
                case "run":
                    return RunPath;
                case "ver":
                    return VerPath;
                case "deploymentcachebase":
                    return DeploymentCacheBase;
                case "unixtimestamp":
                    // Whole seconds since the Unix epoch in UTC, while datestamp below uses local
                    // time.
                    return ((long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds).ToString();
                case "datestamp":
                    return DateTime.Now.ToString("yyyyMMdd");
                case "queues":
                    return QueuePath;
                default:
                    Environment.SpecialFolder sf;
                    // Enum names are matched case-sensitively here, so {ProgramFiles} resolves but
                    // {programfiles} falls through to the environment lookup.
                    if (Enum.TryParse(key, out sf))
                    {
                        return Environment.GetFolderPath(sf);
                    }

                    // Check environment variables as a last resort
                    var value = Environment.GetEnvironmentVariable(key);
                    if (value != null)
                    {
                        return value;
                    }

                    // Unknown tokens stay in the result with their braces, e.g. {nosuch}\a is
                    // returned unchanged.
                    return m.Value;
            }
        };

        /// <summary>
        /// Null or empty input is returned as is; otherwise, e.g. {run}\x.log becomes the RunPath
        /// folder followed by \x.log.
        /// </summary>
        public static string ExpandPathVariables(string path)
        {
            if (!String.IsNullOrEmpty(path))
                return _expandPattern.Replace(path, _expandEvaluator);

            return path;
        }
    }
}
