using System;

namespace IXRIVIA.Core.RpcClient
{
    /// <summary>
    /// The arguments passed when a client has connected
    /// </summary>
    public class ClientConnectedEventArgs : EventArgs
    {
        /// <summary>
        /// The id of the client that connected
        /// </summary>
        public string ClientId { get; set; }
    }
}
