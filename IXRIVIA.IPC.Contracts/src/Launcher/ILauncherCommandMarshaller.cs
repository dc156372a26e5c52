/*
 * Converts between one command type and the generic envelope. Implementations are found through
 * LauncherCommandAttribute.
 */
using IXRIVIA.IPC.Contracts.Launcher.Commands;

namespace IXRIVIA.IPC.Contracts.Launcher
{
    public interface ILauncherCommandMarshaller
    {
        ILauncherCommand MarshalFromEnvelope(LauncherIpcMessage message);
        LauncherIpcMessage MarshalToEnvelope(ILauncherCommand message);
    }
}
