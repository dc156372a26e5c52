/*
 * Keeps a folder of version descriptors, one JSON-serialized SignageVersion per version file named
 * after its version, plus current.ver holding a copy of the selected descriptor. A version is
 * added by writing its descriptor, selected by copying that descriptor into current.ver, and
 * removed by deleting its file unless it is the current one. DivineEffectiveVersion picks what to
 * run from current.ver, then from the highest recorded version, then from an executable at the
 * legacy install location.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using IXRIVIA.Core;

namespace IXRIVIA.Version
{
    class VersionManager
    {
        public static string CurrentVersionVerFilePath
        {
            get
            {
                return PathResolver.ExpandPathVariables("{ver}\\current.ver");
            }
        }

        public static IEnumerable<SignageVersion> EnumerateVersions()
        {
            // Evaluated lazily: files are read as the result is enumerated, unreadable ones are
            // skipped, and ones that fail to parse are deleted by ReadVersionFile.
            return Directory.GetFiles(PathResolver.VerPath)
                .Where(path => !path.EndsWith("current.ver"))
                .Select(ReadVersionFile)
                .Where(version => version != null);
        }

        public static SignageVersion AddVersion(string path)
        {
            FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(PathResolver.ExpandPathVariables(path));

            return AddVersion(path, System.Version.Parse(fileVersion.FileVersion));
        }

        public static SignageVersion AddVersion(string path, System.Version version)
        {
            return AddVersion(new SignageVersion() { Version = version, Path = PathResolver.ExpandPathVariables(path) });
        }

        public static SignageVersion AddVersion(SignageVersion version)
        {
            var verVerPath = PathResolver.ExpandPathVariables($"{{ver}}\\{version.Version}.ver");
            File.WriteAllText(verVerPath, JsonConvert.SerializeObject(version));
            return version;
        }

        public static bool RemoveVersion(System.Version version)
        {
            // System.Version compares by value, so a current.ver holding the same version blocks
            // removal even though it is a separate copy.
            if (GetCurrentVersion()?.Version == version)
            {
                throw new Exception($"cannot remove version {version} because it is the current signage version");
            }

            string verVerPath = PathResolver.ExpandPathVariables($"{{ver}}\\{version}.ver");

            if (File.Exists(verVerPath))
            {
                File.Delete(verVerPath);
                return true;
            }

            return false;
        }

        public static SignageVersion GetVersion(System.Version version)
        {
            return GetVersion(version.ToString());
        }

        static SignageVersion GetVersion(string version)
        {
            // The text is placed directly into the file name, so "current" resolves to current.ver
            // itself.
            string verVerPath = PathResolver.ExpandPathVariables("{ver}\\" + version + ".ver");

            return ReadVersionFile(verVerPath);
        }

        static SignageVersion ReadVersionFile(string absolutePath)
        {
            string verVerContents;
            try
            {
                verVerContents = File.ReadAllText(absolutePath);
            }
            catch (Exception)
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<SignageVersion>(verVerContents);
            }
            catch (JsonException)
            {
                // A file that is not valid JSON for SignageVersion is deleted and reported as
                // absent; this applies to current.ver as well.
                File.Delete(absolutePath);
                return null;
            }
        }

        public static void UseVersion(System.Version version)
        {
            SignageVersion resolvedVersion = GetVersion(version);

            if (resolvedVersion == null)
            {
                throw new FileNotFoundException($"could not find version descriptor for version {version}");
            }

            // current.ver gets a copy of the descriptor, so later changes to that version's own
            // file do not reach it.
            File.WriteAllText(CurrentVersionVerFilePath, JsonConvert.SerializeObject(resolvedVersion));
        }

        public static SignageVersion GetCurrentVersion()
        {
            return GetVersion("current");
        }

        /// <summary>
        /// Determines the currently expected execuable. First checks to see if the current.ver has anything in it, then checks to determine the highest signage version, then finally
        /// looks at the legacy signage install locations
        /// </summary>
        /// <returns></returns>
        public static SignageVersion DivineEffectiveVersion()
        {
            // Each fallback runs only when the previous one returns null; with no readable
            // descriptor and no legacy executable, this throws.
            return GetCurrentVersion()
                ?? GetHighestVersion()
                ?? TryGetSignageFromLegacyLocation()
                ?? throw new Exception("could not find an installed signage application");
        }

        public static SignageVersion GetHighestVersion()
        {
            // Versions compare major, minor, build and revision numerically, so 1.10 ranks above
            // 1.9; the result is null when no descriptor is readable.
            return EnumerateVersions()
                .OrderBy(x => x.Version)
                .Reverse()
                .FirstOrDefault();
        }

        /// <summary>
        /// Attempts to get the signage from the legacy install location
        /// </summary>
        /// <returns>If the legacy signage executable exists, returns the required data, otherwise null</returns>
        static SignageVersion TryGetSignageFromLegacyLocation()
        {
            string expectedPath = PathResolver.ExpandPathVariables("{reachprogramfiles}\\IXRIVIA.DigitalSignage.exe");

            if(File.Exists(expectedPath))
            {
                var fileVersion = FileVersionInfo.GetVersionInfo(expectedPath);
                // Parse throws if the legacy executable has no parseable file version.
                return new SignageVersion() { Path = expectedPath, Version = System.Version.Parse(fileVersion.FileVersion) };
            }
            else
            {
                return null;
            }
        }
    }
}
