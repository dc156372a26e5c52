using System;

namespace IXRIVIA.IPC.NamedPipes
{
    /// <summary>
    /// Supplies the wait before each reconnect attempt; the delay may depend on how many attempts
    /// have failed.
    /// </summary>
    public interface IReconnectPolicy
    {
        TimeSpan GetReconnectDelay();

        /// <summary>
        /// Resets the current connection attempt count, this is called upon successful connection
        /// </summary>
        void Reset();
    }
}
