using CommandLine;

using IXRIVIA.Installer.CLI;

internal static class ConfigureAutoLogonOptionsExtensions
{
    /// <summary>
    /// returns whether or not we should configure a user to automatically login on behalf of the installed software.
    /// </summary>
    /// <returns>true if auto-logon should be configured as a step of the installation process</returns>
    public static bool ShouldConfigureAutoLogon(this Options options)
    {
        // by default we do not install the software to configure a user to automatically log onto Windows
        return !string.IsNullOrEmpty(options.AutoLoginUser);
    }
}
