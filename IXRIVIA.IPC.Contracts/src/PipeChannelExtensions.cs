/*
 * Extension that sends a launcher command to the first connected peer of a named pipe channel.
 * LauncherCommandCache converts the command into a LauncherIpcMessage, which is then wrapped in an
 * envelope that requires acknowledgment. A fresh CorrelationId is generated for every call.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IXRIVIA.IPC.NamedPipes;
using IXRIVIA.IPC.Contracts.Launcher;
using IXRIVIA.IPC.Contracts.Launcher.Commands;
using MessageMode = IXRIVIA.IPC.NamedPipes.MessageMode;

public static class PipeChannelExtensions
{
    public static Task<LauncherIpcResponse> SendMessage(this NamedPipeChannel<LauncherIpcMessage, LauncherIpcResponse> channel, ILauncherCommand command, CancellationToken? cancellationToken = null)
    {
        // Only the first peer is addressed; any other peers receive nothing.
        var peer = channel.Peers.FirstOrDefault();
        return channel.SendMessage(peer, new PipeMessageEnvelope()
        {
            ClientId = peer.Guid,
            CorrelationId = Guid.NewGuid(),
            Type = PipeMessageEnvelopeType.Msg,
            Mode = MessageMode.RequireAcknowledgment,
            Data = LauncherCommandCache.Instance.CommandToMessage(command),
        }, MessageMode.RequireAcknowledgment, cancellationToken);
    }
}
