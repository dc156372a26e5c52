using System;
using System.Threading.Tasks;


namespace IXRIVIA.Core.RpcClient
{
    /// <summary>
    /// Client side talks to one server, so SendMessage takes no client id.
    /// </summary>
    public interface ICommunicationClient : ICommunication
    {
        Task<TaskResult> SendMessage(string message);

        event EventHandler<MessageReceivedEventArgs> MessageReceivedEvent;
        event EventHandler<EventArgs> ServerDisconnectedEvent;

        bool Connected { get; }
    }
}
