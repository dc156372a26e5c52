using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IXRIVIA.IPC.NamedPipes
{
    /// <summary>
    /// Manages a pipe name with its open connections and raises events for messages, peers and
    /// state changes.
    /// </summary>
    public interface INamedPipeChannelHandler
    {
        event EventHandler<PipeMessageEnvelope> OnMessageReceived;

        event EventHandler<Guid> OnPeerConnected;

        event EventHandler<Guid> OnPeerDisconnected;

        event EventHandler<PipeState> OnStateChanged;

        PipeState State { get; }

        /// <summary>
        /// Gets a reference to all open connections
        /// </summary>
        IEnumerable<PipeConnection> Connections { get; }

        string PipeName { get; }

        /// <summary>
        /// Closes all connections.
        /// When the Handler is in State <see cref="PipeState.Closing"/> it will reconnect after all connections
        /// are closed.
        /// When the Handler is <see cref="PipeState.Closed"/> it will not start a new listener.
        /// When the Handler is in State <see cref="PipeState.Reconnecting"/> it will start a new listener after
        /// it has closed all connections.
        /// </summary>
        /// <returns></returns>
        Task Close();

        /// <summary>
        /// Sends the terminate message; PipeMessageEnvelopeType.Trm is the matching message type.
        /// </summary>
        Task Trm();

        Task Open(CancellationToken cancellationToken);
    }
}
