/*
 * Wraps a received envelope as a typed message tagged with the sending connection's id, converting
 * the payload only when Data is first read.
 */
using System;
using Newtonsoft.Json.Linq;

namespace IXRIVIA.IPC.NamedPipes
{
    public class PipeMessage<TMessage> where TMessage: class
    {
        private readonly PipeMessageEnvelope envelope;
        private readonly Lazy<TMessage> data;

        public TMessage Data => data.Value;

        public Guid CorrelationId => envelope.CorrelationId;

        /// <summary>
        /// Gets the <see cref="PipeConnection.Guid"/> for the <see cref="PipeConnection"/> that sent the message.
        /// </summary>
        public Guid ClientId { get; private set; }

        public PipeMessage(PipeMessageEnvelope envelope, Guid clientId)
        {
            this.envelope = envelope;
            ClientId = clientId;
            // A payload that is already a TMessage is used as is, a JToken is converted, and
            // anything else gives null.
            data = new Lazy<TMessage>(() => envelope.Data as TMessage ?? (envelope.Data as JToken)?.ToObject<TMessage>());
        }
    }
}
