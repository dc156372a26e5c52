/*
 * Reply for failures outside method invocation; IsException starts true and ExceptionMessage holds
 * the reason.
 */
using System;

namespace TelvoVio.Plugins.RpcServer.Messages
{
    public class ErrorRpcResponse : RpcResponse
    {
        public override bool IsException { get; set; } = true;

        public ErrorRpcResponse(Guid correlationId) : base(correlationId)
        {
            
        }
    }
}
