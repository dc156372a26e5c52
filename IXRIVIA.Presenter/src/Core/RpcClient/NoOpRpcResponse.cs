using System;

namespace IXRIVIA.Core.RpcClient
{
    /// <summary>
    /// Represents an RPC response that will be returned by the
    /// <see cref="RpcContext"/> after an <see cref="NoOpRpcMessage"/> is received
    /// </summary>
    public class NoOpRpcResponse : RpcResponse
    {
        /// <inheritdoc />
        public NoOpRpcResponse(Guid correlationId) : base(correlationId)
        {
        }

        /// <inheritdoc />
        public override bool IsException { get; set; }
    }
}
