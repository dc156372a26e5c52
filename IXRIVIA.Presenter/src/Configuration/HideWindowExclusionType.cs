/*
 * Three kinds of exclusion target, numbered 0 to 2; process name is the default value.
 */
namespace IXRIVIA.Configuration
{
    internal enum HideWindowExclusionType
    {
        ByProcessName = 0,
        ByWindowTitle = 1,
        ByExecutablePath = 2,
    }
}
