/*
 * Lets a WaitHandle be awaited as a Task without blocking a thread. A thread-pool wait callback
 * completes the task. An optional token faults it with TaskCanceledException instead. A
 * continuation then releases both registrations.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IXRIVIA.IPC.NamedPipes.Extensions
{
    public static class WaitHandleExtensions
    {
        public static Task WaitOneAsync(this WaitHandle waitHandle, CancellationToken? cancellationToken = null)
        {
            if (waitHandle == null)
            {
                throw new ArgumentNullException(nameof(waitHandle));
            }

            var tcs = new TaskCompletionSource<bool>();

            CancellationTokenRegistration ctr = default(CancellationTokenRegistration);
            if (cancellationToken.HasValue)
            {
                ctr = cancellationToken.Value.Register(
                    () => tcs.TrySetException(new TaskCanceledException()));
            }

            // A timeout of -1 waits indefinitely, and executeOnlyOnce stops the callback from
            // firing on later signals.
            var rwh = ThreadPool.RegisterWaitForSingleObject(
                waitHandle,
                (state, timedOut) => tcs.TrySetResult(true),
                state: null,
                millisecondsTimeOutInterval: -1,
                executeOnlyOnce: true);

            var t = tcs.Task;
            t.ContinueWith(_ =>
            {
                rwh.Unregister(null);
                if (cancellationToken.HasValue)
                    ctr.Dispose();
            });

            return t;
        }
    }
}
