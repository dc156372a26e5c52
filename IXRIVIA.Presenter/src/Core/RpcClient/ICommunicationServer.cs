/*
 * Adds a server id to the start/stop contract, sends a text message to one client chosen by id,
 * and raises events for received messages, client connections and client disconnections.
 */
using System;

namespace IXRIVIA.Core.RpcClient
{
    public interface ICommunicationServer : ICommunication
    {
        string ServerId { get; }

        void SendMessage(string clientId, string message);

        event EventHandler<MessageReceivedEventArgs> MessageReceivedEvent;
        event EventHandler<ClientConnectedEventArgs> ClientConnectedEvent;
        event EventHandler<ClientDisconnectedEventArgs> ClientDisconnectedEvent;
    }
}
