using System;

namespace IXRIVIA.Core.RpcClient
{
    /// <summary>
    /// Used to identify when an unexpected exception occurs on a <see cref="RpcServer{ApplicationObject}"/>
    /// </summary>
    public class ErrorRpcResponse : RpcResponse
    {
        /// <summary>
        /// Always reports itself as an exception so the client treats it as a failure.
        /// </summary>
        public override bool IsException { get; set; } = true;

        /// <inheritdoc />
        public ErrorRpcResponse(Guid correlationId) : base(correlationId)
        {
        }
    }
}
