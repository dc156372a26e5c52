using Newtonsoft.Json;
using System;

namespace IXRIVIA.Core.RpcClient
{
    /// <summary>
    /// Represents a message that can be sent between
    /// an RPC client and an RPC server
    /// </summary>
    [JsonConverter(typeof(RpcMessageConverter))]
    public abstract class RpcMessage
    {
        public RpcMessage()
        {
            // Each message gets a new id at creation. Deserialisation then overwrites it with the
            // sender's id.
            CorrelationId = Guid.NewGuid();
        }
        /// <summary>
        /// The message type for the <see cref="RpcMessage"/>
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public abstract RpcMessageType MessageType { get; }

        /// <summary>
        /// Allows the sink to correlate when an <see cref="RpcResponse"/> has been received
        /// from <see cref="RpcServer{ApplicationObject}"/>
        /// </summary>
        public Guid CorrelationId { get; set; }
    }
}
