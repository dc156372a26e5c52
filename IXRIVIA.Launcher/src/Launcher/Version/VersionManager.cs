/*
 * Keeps signage versions as JSON descriptor files in the {ver} directory: one "<version>.ver" file
 * per version and a current.ver file that holds a copy of the selected descriptor. Adding writes a
 * descriptor, using a version copies an existing descriptor into current.ver and removing deletes
 * a descriptor unless it matches the current one. DivineEffectiveVersion chooses the current
 * version first, then the highest registered version, then the legacy install path, and throws if
 * none of them is found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using IXRIVIA.Core;
using Newtonsoft.Json;

namespace IXRIVIA.Launcher.Version;

internal class VersionManager
{
    public static string CurrentVersionVerFilePath => PathResolver.ExpandPathVariables(@"{ver}\current.ver");

    /// <summary>
    /// Skips current.ver and drops files that cannot be read or parsed. ReadVersionFile deletes a
    /// file whose JSON fails to parse as it is read.
    /// </summary>
    public static IEnumerable<SignageVersion> EnumerateVersions()
    {
        var versionFilePaths = Directory.GetFiles(PathResolver.VerPath)
            .Where((path) => !path.EndsWith("current.ver"));

        return versionFilePaths.Select((path) => ReadVersionFile(path)).Where((version) => version != null);
    }

    /// <summary>
    /// The version comes from the executable's file version resource, and Version.Parse throws if
    /// that string is not a valid version.
    /// </summary>
    public static SignageVersion AddVersion(string path)
    {
        var fileVersionInfo = FileVersionInfo.GetVersionInfo(PathResolver.ExpandPathVariables(path));
        return AddVersion(path, System.Version.Parse(fileVersionInfo.FileVersion));
    }

    public static SignageVersion AddVersion(string path, System.Version version)
    {
        return AddVersion(new SignageVersion()
        {
            Version = version,
            Path = PathResolver.ExpandPathVariables(path),
        });
    }

    /// <summary>
    /// The file name is Version.ToString(), so version 1.2.3 is written to "1.2.3.ver", and an
    /// existing descriptor for that version is overwritten.
    /// </summary>
    public static SignageVersion AddVersion(SignageVersion version)
    {
        File.WriteAllText(PathResolver.ExpandPathVariables($@"{{ver}}\{version.Version}.ver"), JsonConvert.SerializeObject(version));
        return version;
    }

    /// <summary>
    /// Version equality is by value, but 1.2 and 1.2.0 are different versions. The method returns
    /// false when no descriptor file exists.
    /// </summary>
    public static bool RemoveVersion(System.Version version)
    {
        var currentVersion = GetCurrentVersion();
        if (currentVersion?.Version == version)
        {
            throw new System.Exception($"cannot remove version {version} because it is the current signage version");
        }

        var path = PathResolver.ExpandPathVariables($@"{{ver}}\{version}.ver");
        if (File.Exists(path))
        {
            File.Delete(path);
            return true;
        }

        return false;
    }

    public static SignageVersion GetVersion(System.Version version)
    {
        return GetVersion(version.ToString());
    }

    private static SignageVersion GetVersion(string version)
    {
        return ReadVersionFile(PathResolver.ExpandPathVariables($@"{{ver}}\{version}.ver"));
    }

    /// <summary>
    /// A read failure gives null and leaves the file in place. A JSON parse error deletes the file
    /// before returning null.
    /// </summary>
    private static SignageVersion ReadVersionFile(string absolutePath)
    {
        string fileContent;
        try
        {
            fileContent = File.ReadAllText(absolutePath);
        }
        catch (Exception)
        {
            return null;
        }

        try
        {
            return JsonConvert.DeserializeObject<SignageVersion>(fileContent);
        }
        catch (JsonException)
        {
            File.Delete(absolutePath);
            return null;
        }
    }

    /// <summary>
    /// current.ver gets a full copy of the descriptor, so a later change to "&lt;version&gt;.ver"
    /// does not change the current selection.
    /// </summary>
    public static void UseVersion(System.Version version)
    {
        var desiredVersion = GetVersion(version);
        if (desiredVersion == null)
        {
            throw new FileNotFoundException($"could not find version descriptor for version {version}");
        }

        File.WriteAllText(CurrentVersionVerFilePath, JsonConvert.SerializeObject(desiredVersion));
    }

    public static SignageVersion GetCurrentVersion()
    {
        return GetVersion("current");
    }

    public static SignageVersion DivineEffectiveVersion()
    {
        return GetCurrentVersion() ?? GetHighestVersion() ?? TryGetSignageFromLegacyLocation() ?? throw new Exception("could not find an installed signage application");
    }

    /// <summary>
    /// Sorts by Version in ascending order and reverses, so 1.10 ranks above 1.9. The result is
    /// null when no descriptors exist.
    /// </summary>
    public static SignageVersion GetHighestVersion()
    {
        return EnumerateVersions()
            .OrderBy((x) => x.Version)
            .Reverse()
            .FirstOrDefault();
    }

    /// <summary>
    /// Used only as the last fallback of DivineEffectiveVersion. The version is read from the
    /// executable's file version resource.
    /// </summary>
    private static SignageVersion TryGetSignageFromLegacyLocation()
    {
        var legacyInstallPath = PathResolver.ExpandPathVariables(@"{reachprogramfiles}\IXRIVIA.DigitalSignage.exe");
        if (File.Exists(legacyInstallPath))
        {
            var fileVersionInfo = FileVersionInfo.GetVersionInfo(legacyInstallPath);
            return new SignageVersion()
            {
                Path = legacyInstallPath,
                Version = System.Version.Parse(fileVersionInfo.FileVersion),
            };
        }

        return null;
    }
}
