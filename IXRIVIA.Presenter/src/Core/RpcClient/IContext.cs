using System.Threading.Tasks;

namespace IXRIVIA.Core.RpcClient
{
    /// <summary>
    /// An API abstraction that allows the handling of <see cref="ICommunicationServer"/>
    /// events and communication
    /// </summary>
    public interface IContext
    {
        /// <summary>
        /// Indicates if the underlying <see cref="ICommunicationServer"/> is connected
        /// or not
        /// </summary>
        bool Connected { get; }

        /// <summary>
        /// Shuts down the underlying <see cref="ICommunicationServer"/>
        /// </summary>
        void Shutdown();

        /// <summary>
        /// Sends the message to the underlying <see cref="ICommunicationServer"/>
        /// </summary>
        /// <param name="message">The string message to send</param>
        /// <returns></returns>
        Task<TaskResult> SendMessage(string message);
    }
}
