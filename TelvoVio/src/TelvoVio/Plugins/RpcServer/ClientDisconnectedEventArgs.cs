/*
 * Carries the id of the pipe instance whose client disconnected.
 */
using System;

namespace TelvoVio.Plugins.RpcServer
{
    public class ClientDisconnectedEventArgs : EventArgs
    {
        public string ClientId { get; set; }
    }
}
