using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

public static class TaskExtensions
{
    /// <summary>
    /// Waits for a <see cref="WaitHandle"/> to become signaled.
    /// </summary>
    /// <param name="waitHandle">Wait handle.</param>
    /// <returns>Task that resolves to true if the handle became signaled.</returns>
    [SuppressMessage("Design", "MA0042:Do not use blocking calls in an async method", Justification = "We're only blocking in a callback, on a background thread.")]
    public static Task WaitOneAsync(this WaitHandle waitHandle)
    {
        if (waitHandle == null)
        {
            throw new ArgumentNullException(nameof(waitHandle));
        }

        // The registered callback runs once on a pool thread and completes the task; TrySetResult
        // tolerates a second completion.
        var tcs = new TaskCompletionSource<bool>();
        // A timeout of -1 waits forever and executeOnlyOnce is true, so the callback fires at most
        // once.
        var rwh = ThreadPool.RegisterWaitForSingleObject(
            waitHandle,
            delegate { tcs.TrySetResult(true); },
            null,
            -1,
            true);
        var t = tcs.Task;
        // Unregistering after completion releases the thread-pool registration.
        _ = t.ContinueWith(_ => rwh.Unregister(null));
        return t;
    }

    /// <summary>
    /// Task which already is completed.
    /// </summary>
    public static readonly Task Completed = Task.FromResult(0);
}
