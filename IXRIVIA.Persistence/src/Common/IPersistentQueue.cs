/*
 * Consumers can either subscribe to OnItemAdded or await WaitForItemAdded, then Peek or Shift a
 * batch whose size is an optional count; every member except the event is asynchronous.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IXRIVIA.Persistence.Common
{
    /// <summary>
    /// A first-in first-out queue whose items outlive the process.
    /// </summary>
    public interface IPersistentQueue<T>
    {
        event EventHandler OnItemAdded;

        Task Push(T item);

        Task<T[]> Shift(int? count = null);

        Task<T[]> Peek(int? count = null);

        Task<long> Count();

        Task Clear();

        Task Destroy(bool force = false);

        Task WaitForItemAdded(TimeSpan? timeout = null, CancellationToken? cancellationToken = null);
    }
}
