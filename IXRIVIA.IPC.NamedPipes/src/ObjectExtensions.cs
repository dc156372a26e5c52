using System;
using IXRIVIA.IPC.NamedPipes;

/// <summary>
/// a set of object extension methods, mainly helper 'in' place semaphor functions
/// </summary>
public static class ObjectExtensions
{
    /// <summary>
    /// performs an action in a safe context whereby if this object is being used by another calling
    /// thread, the calling thread will wait until the action is complete.
    /// UP TO THE API USER TO ENSURE THIS ITSELF DOES NOT DEADLOCK!
    /// </summary>
    /// <param name="lockable"></param>
    /// <param name="action"></param>
    /// <param name="toLock">override this lock object with a different one (so calling thread can calling other objects without effecting this one)</param>
    public static void DoProtectedWork(this ILoggable lockable, Action action, object toLock = null)
    {
        // Wraps the action so both overloads share one locking path; the returned false is
        // discarded.
        DoProtectedWork(lockable, new Func<bool>(() =>
        {
            action.Invoke();
            return false;
        }), toLock);
    }

    /// <summary>
    /// performs an action in a safe context whereby if this object is being used by another calling
    /// thread, the calling thread will wait until the action is complete.
    /// UP TO THE API USER TO ENSURE THIS ITSELF DOES NOT DEADLOCK!
    /// </summary>
    /// <param name="lockable"></param>
    /// <param name="action"></param>
    /// <param name="toLock">override this lock object with a different one (so calling thread can calling other objects without effecting this one)</param>
    public static T DoProtectedWork<T>(this ILoggable lockable, Func<T> action, object toLock = null)
    {
        // Without toLock the lockable object itself is the monitor, so any other code locking that
        // same instance contends with this call.
        var locker = toLock ?? lockable;

        // Monitor locks are reentrant, so the same thread may nest calls on one lock object, while
        // different objects locked in opposite orders by two threads can deadlock.
        lock (locker)
        {
            return action.Invoke();
        }
    }
}
