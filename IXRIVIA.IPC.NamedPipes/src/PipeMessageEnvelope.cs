using System;

namespace IXRIVIA.IPC.NamedPipes
{
    /// <summary>
    /// Message wrapper sent over the pipe as JSON; Type tells data, acknowledgement, exception and
    /// termination apart.
    /// </summary>
    public class PipeMessageEnvelope
    {
        /// <summary>
        /// Identifies for which message this is an acknowledgement or exception
        /// </summary>
        public Guid CorrelationId { get; set; }
        
        public Guid ClientId { get; set; }
        
        public PipeMessageEnvelopeType Type { get; set; }

        /// <summary>
        /// Determines how the message should be processed, if <see cref="MessageMode.RequireAcknowledgment"/>
        /// is used a manual acknowledgement must be sent using either Ack or Exc message types
        /// </summary>
        public MessageMode Mode { get; set; }

        public object Data { get; set; }
    }
}
