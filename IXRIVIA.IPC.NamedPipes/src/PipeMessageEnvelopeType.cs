/*
 * Envelope kinds; PipeConnection.Shutdown sends Trm before closing the pipe.
 */
namespace IXRIVIA.IPC.NamedPipes
{
    public enum PipeMessageEnvelopeType
    {
        Msg,
        Ack,
        Exc,
        Trm
    }
}
