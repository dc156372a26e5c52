using System;
using System.Linq;

namespace IXRIVIA.Core.RpcClient
{
    /// <summary>
    /// Represents a message that can be sent between clients and servers
    /// as a response to a request
    /// </summary>
    public abstract class RpcResponse
    {
        /// <summary>
        /// Initializes a new instance of <see cref="RpcResponse"/> with the specified correlation id.
        /// <paramref name="correlationId"/>
        /// </summary>
        /// <param name="correlationId">
        /// The id of the <see cref="RpcMessage"/> this response is addressing
        /// </param>
        protected RpcResponse(Guid correlationId)
        {
            // Must be the CorrelationId of the request being answered, otherwise RpcRequest never
            // matches this response.
            CorrelationId = correlationId;
        }

        /// <summary>
        /// Allows the <see cref="RpcClient"/> to correlate a received response against the
        /// request it is addressing
        /// </summary>
        public Guid CorrelationId { get; set; }

        /// <summary>
        /// When <see cref="IsException"/> returns true, this will contain the message taken
        /// from the <see cref="Exception"/> that was thrown on the <see cref="RpcServer"/>
        /// </summary>
        public string ExceptionMessage { get; set; }

        /// <summary>
        /// When true, it is assumed that the processing of the corresponding <see cref="RpcMessage"/>
        /// caused an exception on the <see cref="RpcServer{ApplicationObject}"/>
        /// </summary>
        public abstract bool IsException { get; set; }
    }
}
