/*
 * Reply to NoOp; IsException stays false unless set, so the reply only echoes the CorrelationId.
 */
using System;

namespace TelvoVio.Plugins.RpcServer.Messages
{
    public class NoOpRpcResponse : RpcResponse
    {
        public NoOpRpcResponse(Guid correlationId) : base(correlationId)
        {
        }

        public override bool IsException { get; set; }
    }
}
