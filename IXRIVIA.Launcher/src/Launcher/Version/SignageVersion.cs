/*
 * Version-to-executable-path descriptor that VersionManager stores as JSON in .ver files.
 */
using Newtonsoft.Json;

namespace IXRIVIA.Launcher.Version;

internal class SignageVersion
{
    public System.Version Version { get; set; }
    public string Path { get; set; }
}
