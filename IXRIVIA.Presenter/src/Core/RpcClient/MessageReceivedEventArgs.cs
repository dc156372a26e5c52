using System;

namespace IXRIVIA.Core.RpcClient
{
    /// <summary>
    /// The arguments used to pass to a <see cref="EventHandler{EventArgs}"/>
    /// </summary>
    public class MessageReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Unused - For future use
        /// </summary>
        public string ClientId { get; internal set; }

        /// <summary>
        /// The contents of the message received
        /// </summary>
        public string Message { get; set; }
    }
}
