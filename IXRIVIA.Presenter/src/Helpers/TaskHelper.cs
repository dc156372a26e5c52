/*
 * Builds tasks that are already faulted with a given exception, untyped or typed, by way of
 * TaskCompletionSource.
 */
using System;
using System.Threading.Tasks;

namespace IXRIVIA.Helpers
{
    class TaskHelper
    {
        public static Task FromException(Exception exception)
        {
            // The untyped overload uses object as the result type, since a Task<object> is also a
            // Task.
            var completionSource = new TaskCompletionSource<object>();
            completionSource.SetException(exception);
            return completionSource.Task;
        }

        public static Task<TResult> FromException<TResult>(Exception exception)
        {
            var completionSource = new TaskCompletionSource<TResult>();
            completionSource.SetException(exception);
            return completionSource.Task;
        }
    }
}
