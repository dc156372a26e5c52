/*
 * Request with no payload, answered with a NoOpRpcResponse that echoes its CorrelationId.
 */
namespace TelvoVio.Plugins.RpcServer.Messages
{
    public class NoOpRpcMessage : RpcMessage
    {
        public override RpcMessageType MessageType => RpcMessageType.NoOp;
    }
}
