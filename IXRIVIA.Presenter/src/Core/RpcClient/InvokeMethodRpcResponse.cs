using System;
using System.Linq;

namespace IXRIVIA.Core.RpcClient
{
    /// <summary>
    /// This a response that can be expected over an <see cref="IContext"/> that has
    /// been sent an <see cref="InvokeMethodRpcMessage"/>
    /// </summary>
    public class InvokeMethodRpcResponse : RpcResponse
    {
        /// <inheritdoc />
        public InvokeMethodRpcResponse(Guid correlationId) : base(correlationId)
        {
        }

        /// <inheritdoc />
        public override bool IsException { get; set; }

        /// <summary>
        /// The result of the invoked method that was received from the ApplicationObject in the
        /// <see cref="RpcServer{ApplicationObject}"/> 
        /// </summary>
        public object Result { get; set; }
    }
}
