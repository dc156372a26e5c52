/*
 * Bridges wait handles to tasks: a shared, already completed task, and an awaitable wait on a
 * WaitHandle that does not block a thread while waiting.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

public static class TaskExtensions
{
    public static readonly Task Completed = Task.FromResult(0);

    public static Task WaitOneAsync(this WaitHandle waitHandle)
    {
        if (waitHandle == null)
            throw new ArgumentNullException(nameof(waitHandle));

        var tcs = new TaskCompletionSource<bool>();
        // A timeout of -1 waits forever, and true runs the callback only once. The continuation
        // unregisters the wait after the task completes.
        var rwh = ThreadPool.RegisterWaitForSingleObject(waitHandle,
            delegate { tcs.TrySetResult(true); }, null, -1, true);
        var t = tcs.Task;
        t.ContinueWith(_ => rwh.Unregister(null));
        return t;
    }
}
