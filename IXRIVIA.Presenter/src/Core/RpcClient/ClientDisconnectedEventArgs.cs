using System;

namespace IXRIVIA.Core.RpcClient
{
    /// <summary>
    /// The arguments passed when a client has disconnected
    /// </summary>
    public class ClientDisconnectedEventArgs : EventArgs
    {
        /// <summary>
        /// The id of the client that disconnected
        /// </summary>
        public string ClientId { get; set; }
    }
}
