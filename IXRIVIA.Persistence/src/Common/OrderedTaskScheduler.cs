using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IXRIVIA.Persistence.Common
{
    /// <summary>
    /// Runs its tasks one at a time, in the order they were queued, on one thread of its own named
    /// by the given name. Dispose runs what is already queued, then ends the thread; tasks queued
    /// after that run on the thread pool, so late callbacks (timeouts, cancellations) still end.
    /// </summary>
    public class OrderedTaskScheduler : TaskScheduler, IDisposable
    {
        private readonly BlockingCollection<Task> _tasks = new BlockingCollection<Task>();
        private readonly Thread _thread;
        private volatile bool _disposed;

        public OrderedTaskScheduler(string name)
        {
            Factory = new TaskFactory(this);
            _thread = new Thread(Run) { Name = name, IsBackground = true };
            _thread.Start();
        }

        public TaskFactory Factory { get; }

        public override int MaximumConcurrencyLevel => 1;

        private void Run()
        {
            foreach (var task in _tasks.GetConsumingEnumerable())
            {
                TryExecuteTask(task);
            }
        }

        protected override void QueueTask(Task task)
        {
            lock (_tasks)
            {
                if (!_disposed)
                {
                    _tasks.Add(task);
                    return;
                }
            }

            ThreadPool.QueueUserWorkItem(_ => TryExecuteTask(task));
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            // Only the scheduler's own thread may run a task inline, so the order still holds.
            return Thread.CurrentThread == _thread && !taskWasPreviouslyQueued && TryExecuteTask(task);
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            return _tasks.ToArray();
        }

        public void Dispose()
        {
            lock (_tasks)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                _tasks.CompleteAdding();
            }

            if (Thread.CurrentThread != _thread)
            {
                _thread.Join();
            }
        }
    }
}
