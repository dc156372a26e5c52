namespace IXRIVIA.IPC.NamedPipes
{
    /// <summary>
    /// Determines how a message should be processed
    /// </summary>
    public enum MessageMode
    {
        /// <summary>
        /// A sender should expect no acknowledgement or way to detect failed delivery
        /// </summary>
        FireAndForget,
        /// <summary>
        /// The receiver must reply with an Ack or Exc envelope carrying the same CorrelationId.
        /// </summary>
        RequireAcknowledgment
    }
}
