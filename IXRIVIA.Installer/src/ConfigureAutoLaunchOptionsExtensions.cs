using CommandLine;

using IXRIVIA.Installer.CLI;

/// <summary>
/// Auto-launch depends on auto-logon: without an auto-login user there is no session for the Run
/// entry to start in.
/// </summary>
internal static class ConfigureAutoLaunchOptionsExtensions
{
    /// <summary>
    /// returns whether or not we should configure autolaunch for the installed software (IXRIVIA Signage assumes
    /// control by registering itself to be launched whenever a user logs in).
    /// </summary>
    /// <returns>true if autolaunch should be configured as a step of the installation process; false to opt out</returns>
    public static bool ShouldConfigureAutoLaunch(this Options options)
    {
        // autolaunch is configured only when an auto-login user is given, and a CLI flag opts us out of
        // configuring it
        return (options.NoAutoLaunch == false) && !string.IsNullOrEmpty(options.AutoLoginUser);
    }
}
