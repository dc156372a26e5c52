using CommandLine;
using System.Linq;

using IXRIVIA.Installer.CLI;

internal static class ConfigureDedicatedUsersOptionsExtensions
{
    /// <summary>
    /// returns whether or not we should configure dedicated users for the installed software.
    /// </summary>
    /// <returns>true if dedicated users should be configured as a step of the installation process</returns>
    public static bool ShouldConfigureDedicatedUsers(this Options options)
    {
        // by default we do not install the software to configure dedicated users
        return (options.DedicatedUsers?.Count() ?? 0) > 0;
    }
}
