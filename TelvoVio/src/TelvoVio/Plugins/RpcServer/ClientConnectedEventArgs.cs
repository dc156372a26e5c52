/*
 * Carries the id of the pipe instance whose client just connected.
 */
using System;

namespace TelvoVio.Plugins.RpcServer
{
    public class ClientConnectedEventArgs : EventArgs
    {
        public string ClientId { get; set; }
    }
}
