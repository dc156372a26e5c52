using System;
using System.Threading.Tasks;

namespace IXRIVIA.Core.RpcClient
{
    /// <summary>
    /// Indicates that the instantiated type can act as a client
    /// </summary>
    public interface ICommunicationClient : ICommunication
    {
        /// <summary>
        /// The signal that the client has been disconnected from a <see cref="ICommunicationServer"/>
        /// </summary>
        event EventHandler<EventArgs> ServerDisconnectedEvent;

        /// <summary>
        /// Sends a message to the connected <see cref="ICommunicationServer"/>
        /// </summary>
        /// <param name="message">The message to send to the <see cref="ICommunicationServer"/></param>
        /// <returns>
        /// A <see cref="Task{TResult}"/> that resolves to true
        /// when the message has been sent successfully
        /// </returns>
        Task<TaskResult> SendMessage(string message);

        event EventHandler<MessageReceivedEventArgs> MessageReceivedEvent;

        bool Connected { get; }
    }
}
