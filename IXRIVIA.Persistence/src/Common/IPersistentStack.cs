/*
 * Declares an asynchronous stack of T with push, pop, peek, count, clear and iteration, an event
 * raised on additions and a wait for the next addition.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IXRIVIA.Persistence.Common
{
    /// <summary>
    /// A stack whose items outlive the process.
    /// </summary>
    public interface IPersistentStack<T>
    {
        event EventHandler OnItemAdded;

        Task Push(T item);

        Task<T> Pop();

        Task<T> Peek();

        Task<long> Count();

        Task ClearAsync();

        Task ForEach(Action<T> iterator);

        /// <summary>
        /// Both arguments are optional and nullable; null means no timeout or no cancellation
        /// token.
        /// </summary>
        Task WaitForItemAdded(TimeSpan? timeout = null, CancellationToken? cancellationToken = null);
    }
}
