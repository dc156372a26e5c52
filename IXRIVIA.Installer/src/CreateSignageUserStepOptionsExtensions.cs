using CommandLine;

using IXRIVIA.Installer.CLI;

internal static class CreateSignageUserStepOptionsExtensions
{
    /// <summary>
    /// returns whether or not we should create a signage user for the installed software.
    /// </summary>
    /// <returns>true if a signage user should be created as a step of the installation process; false to opt out</returns>
    public static bool ShouldCreateSignageUser(this Options options)
    {
        // the signage user is only created when one is requested on the CLI
        return !string.IsNullOrEmpty(options.CreateUser);
    }
}
