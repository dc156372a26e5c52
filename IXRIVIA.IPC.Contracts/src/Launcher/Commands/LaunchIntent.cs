/*
 * Kinds of launch a Launch command can request.
 */
namespace IXRIVIA.IPC.Contracts.Launcher.Commands
{
    public enum LaunchIntent 
    {
        BootLaunch,
        SupervisedLaunch
    }
}
