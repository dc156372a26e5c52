/*
 * Values naming which kind of component a keep-alive comes from.
 */
namespace IXRIVIA.IPC.Contracts.Launcher.Commands
{
    public enum KeepAliveSource
    {
        Unknown,
        WebEngine,
        WebApp,
        ServiceHost,
    }
}
