/*
 * Common contract for launcher commands, exposing which IPC command id each carries.
 */
namespace IXRIVIA.IPC.Contracts.Launcher.Commands
{
    public interface ILauncherCommand
    {
        LauncherIpcCommand Command { get; }
    }
}
