/*
 * Carries one complete decoded message and the id of the pipe instance that received it.
 */
using System;

namespace TelvoVio.Plugins.RpcServer
{
    public class MessageReceivedEventArgs : EventArgs
    {
        public string ClientId { get; internal set; }
        public string Message { get; set; }
    }
}
