/*
 * Lifecycle states that a channel handler reports through State and OnStateChanged.
 */
namespace IXRIVIA.IPC.NamedPipes
{
    public enum PipeState
    {
        Opening,
        Open,
        Closing,
        Closed,
        Reconnecting,
        Faulted
    }
}
