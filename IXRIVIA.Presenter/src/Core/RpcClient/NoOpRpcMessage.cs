using Newtonsoft.Json;

namespace IXRIVIA.Core.RpcClient
{
    /// <summary>
    /// Represents an RPC message that has no instructions. This is used
    /// to initialized the <see cref="RpcContext"/> to ensure communication
    /// state
    /// </summary>
    public class NoOpRpcMessage : RpcMessage
    {
        /// <inheritdoc />
        public override RpcMessageType MessageType => RpcMessageType.NoOp;
    }
}
