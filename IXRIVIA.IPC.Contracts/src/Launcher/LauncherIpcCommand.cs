/*
 * Command ids carried in each LauncherIpcMessage and used as marshaller keys.
 */
namespace IXRIVIA.IPC.Contracts.Launcher
{
    public enum LauncherIpcCommand
    {
        Launch = 0,
        KeepAlive,
        Terminate,
        ConfigureBlankScreenWatchdog,
        ToggleSplashScreen,
    }
}
