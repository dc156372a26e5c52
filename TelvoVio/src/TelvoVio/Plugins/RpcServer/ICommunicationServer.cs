using System;

namespace TelvoVio.Plugins.RpcServer
{
    /// <summary>
    /// The server end of the RPC channel, the counterpart of the Presenter's ICommunicationClient.
    /// </summary>
    public interface ICommunicationServer
    {
        string ServerId { get; }

        void Start();
        void Stop();

        /// <summary>
        /// Sends a message to the connected client named by clientId.
        /// </summary>
        void SendMessage(string clientId, string message);

        event EventHandler<MessageReceivedEventArgs> MessageReceivedEvent;
        event EventHandler<ClientConnectedEventArgs> ClientConnectedEvent;
        event EventHandler<ClientDisconnectedEventArgs> ClientDisconnectedEvent;
    }
}
