/*
 * Holds installer-wide constants: the installer version, read from the assembly's version
 * metadata, and default base URLs for the API and player services.
 */
namespace IXRIVIA.Installer
{
    internal static class Configuration
    {
        public static string INSTALLER_VERSION
        {
            get
            {
                return typeof(Configuration).Assembly.GetName().Version.ToString();
            }
        }
        public static readonly string BASE_URL_API = "https://api.signage-cloud.example";
        public static readonly string BASE_URL_SIGNS = "https://player.signage-cloud.example";
    }
}
