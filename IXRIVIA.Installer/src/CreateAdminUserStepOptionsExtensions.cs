using CommandLine;

using IXRIVIA.Installer.CLI;

internal static class CreateAdminUserStepOptionsExtensions
{
    /// <summary>
    /// returns whether or not we should create an admin user for the installed software.
    /// </summary>
    /// <returns>true if an admin user should be created as a step of the installation process; false to opt out</returns>
    public static bool ShouldCreateAdminUser(this Options options)
    {
        // the admin signage user is only created when one is requested on the CLI
        return !string.IsNullOrEmpty(options.CreateAdminUser);
    }


}
