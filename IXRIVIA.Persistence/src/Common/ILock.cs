using System;

namespace IXRIVIA.Persistence.Common
{
    /// <summary>
    /// Guards a repository against a second owner. TryAcquireLock is called before every operation
    /// and returns true at once while the lock is held; Dispose releases it, and it can be taken
    /// again afterwards.
    /// </summary>
    public interface ILock : IDisposable
    {
        bool TryAcquireLock();
    }
}
