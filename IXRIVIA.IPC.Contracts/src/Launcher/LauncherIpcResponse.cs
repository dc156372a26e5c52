/*
 * Declares no members; it serves as the response type of the launcher pipe channel.
 */
namespace IXRIVIA.IPC.Contracts.Launcher
{
    public class LauncherIpcResponse
    {
    }
}
