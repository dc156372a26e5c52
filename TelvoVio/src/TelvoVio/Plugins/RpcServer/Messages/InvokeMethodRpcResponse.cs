/*
 * Reply to InvokeMethod, holding either the method's result or, with IsException set, the failure
 * message.
 */
using System;

namespace TelvoVio.Plugins.RpcServer.Messages
{
    public class InvokeMethodRpcResponse : RpcResponse
    {
        public InvokeMethodRpcResponse(Guid correlationId) : base(correlationId)
        {
            
        }

        public override bool IsException { get; set; }
        public object Result { get; set; }
    }
}
