/*
 * Keeps a stack of T on disk as a head file that receives pushes plus numbered chunk files, all
 * loaded lazily by InitializeRepository before any other work. Push writes to the head and, once
 * the head holds _chunkSize items, copies them into a temp file that is then renamed to the next
 * numbered chunk. Pop and Peek read the chunk with the lowest number, and roll the head into a
 * chunk when no chunk exists. Most operations queue their bodies on one OrderedTaskScheduler, so
 * _head, _chunks, _nextSerial and _itemAddedTasks are changed inside those tasks, as well as by
 * Obliterate and Dispose. A file lock guards the directory, and a temp file left by an interrupted
 * roll is finished or redone on the next load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using IXRIVIA.Persistence.Common;

namespace IXRIVIA.Persistence.DiskStack
{
    /// <summary>
    /// Dispose releases the lock and closes the head and every chunk this instance opened.
    /// </summary>
    public class DiskStack<T> : IDisposable, IPersistentStack<T>
    {
        /// <summary>
        /// Push, Pop, Peek, Count, ClearAsync, ForEach and WaitForItemAdded queue their bodies
        /// here; Dispose disposes it first.
        /// </summary>
        private OrderedTaskScheduler _scheduler;

        /// <summary>
        /// Raised by NotifyItemsAdded after each Push, from inside Push's scheduled task.
        /// </summary>
        public event EventHandler OnItemAdded;
        /// <summary>
        /// Copied onto each StackChunk when it is opened or created, so it has to be set before the
        /// first operation; changing it later does not reach chunks already open.
        /// </summary>
        public Func<StackChunkItemHeader, byte[], T> CorruptRecordHandler { get; set; }

        /// <summary>
        /// Completion sources of WaitForItemAdded callers that found the stack empty; they are
        /// added, removed and swapped out only inside scheduled tasks.
        /// </summary>
        private List<TaskCompletionSource<object>> _itemAddedTasks = new List<TaskCompletionSource<object>>();
        private readonly string _path;
        private readonly string _name;
        private readonly int _chunkSize;
        /// <summary>
        /// Serial for the next pushed item, rebuilt on load as one past the highest serial in the
        /// head.
        /// </summary>
        private ulong _nextSerial;
        /// <summary>
        /// InitializeRepository tries to acquire this on every call and throws
        /// AccessViolationException when TryAcquireLock returns false.
        /// </summary>
        private ILock _lock;
        /// <summary>
        /// Null until the first load and again after Obliterate or Dispose; InitializeRepository
        /// reloads everything from disk whenever it is null.
        /// </summary>
        private StackChunk<T> _head;
        /// <summary>
        /// Chunk files keyed by their numeric suffix, so name.chunk.3 is key 3; a new chunk takes
        /// the largest key plus one, and Pop and Peek work on the smallest key.
        /// </summary>
        private SortedList<int, StackChunk<T>> _chunks;

        /// <summary>
        /// Opens no chunk files; they are read on the first operation.
        /// </summary>
        public DiskStack(string name, string path = null, int chunkSize = 32, ILock @lock = null)
        {
            _scheduler = new OrderedTaskScheduler($"persistent-stack-scheduler-{GetHashCode()}");
            // With no path given, the files live next to the executing assembly.
            _path = path ?? Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            _name = name;
            _chunkSize = chunkSize;
            // The default lock file sits beside the chunks as name.lock; Obliterate(true) deletes
            // it together with name.lock.pid.
            _lock = @lock ?? new FileLock(Path.Combine(_path, _name + ".lock"));
        }

        /// <summary>
        /// Loads the head and chunks once, recovers an interrupted roll and sets _nextSerial; once
        /// _head is set, later calls only re-check the lock.
        /// </summary>
        private void InitializeRepository()
        {
            if (!_lock.TryAcquireLock())
            {
                throw new AccessViolationException("cannot establish lock");
            }

            if (_head == null)
            {
                _chunks = new SortedList<int, StackChunk<T>>();
                
                // The pattern matches both name.chunk.head and the numbered chunks; a suffix that
                // is neither "head" nor an integer makes Int32.Parse throw, which aborts the load.
                var files = Directory.EnumerateFiles(_path, _name + ".chunk.*");
                foreach (var file in files)
                {
                    // GetExtension returns the part after the last dot including the dot, so
                    // name.chunk.7 yields "7" after Substring(1).
                    var extension = Path.GetExtension(Path.GetFileName(file)).Substring(1);
                    if (extension == "head")
                    {
                        _head = new StackChunk<T>(file) { CorruptRecordHandler = CorruptRecordHandler };
                        continue;
                    }

                    _chunks.Add(Int32.Parse(extension), new StackChunk<T>(file) { CorruptRecordHandler = CorruptRecordHandler });
                }

                // A directory with no head file, as for a new stack, gets an empty head created.
                if (_head == null)
                {
                    _head = StackChunk<T>.Create(Path.Combine(_path, _name + ".chunk.head"));
                    _head.CorruptRecordHandler = CorruptRecordHandler;
                }

                // recover interrupted chunk roll
                var temps = Directory.EnumerateFiles(_path, _name + ".temp.*").ToArray();
                if (temps.Length != 0)
                {
                    if (temps.Length == 1)
                    {
                        // An interrupted roll targeted the number after the largest chunk, for
                        // example 3 when chunks 1 and 2 exist, so the temp is reopened by that
                        // computed path rather than by the file name that was found.
                        var tempOrder = _chunks.Count > 0 ? _chunks.Keys.Max() + 1 : 1;
                        
                        var headCount = _head.Count();
                        
                        var tempPath = Path.Combine(_path,_name + ".temp." + tempOrder);
                        var chunkPath = Path.Combine(_path, _name + ".chunk." + tempOrder);
                        var temp = new StackChunk<T>(tempPath) { CorruptRecordHandler = CorruptRecordHandler };
                        var recovered = false;
                        try
                        {
                            // Reading a corrupt temp can throw; the catch truncates it so the
                            // full-head check below can write it again.
                            var tempCount = temp.Count();
                            // An empty head together with a non-empty temp means the copy out of
                            // the head finished and only the rename was missing, so completing the
                            // rename keeps those items.
                            if (headCount == 0 && tempCount != 0)
                            {
                                temp.Dispose();
                                File.Move(tempPath, chunkPath);
                                _chunks.Add(tempOrder, new StackChunk<T>(chunkPath) {CorruptRecordHandler = CorruptRecordHandler});
                                recovered = true;
                            }
                        }
                        catch (Exception)
                        {
                            // problem with initializing chunk, likely a corrupt file
                            temp.Truncate();
                        }

                        // A head that is still full means the roll has to be redone. The temp is
                        // truncated and written again from the head.
                        if (!recovered && headCount == _chunkSize)
                        {
                            // Truncating first discards any partial copy in the temp, so items are
                            // not written into it twice.
                            temp.Truncate();
                            _head.MoveTo(temp, _chunkSize, true);
                            temp.Dispose();
                            File.Move(tempPath, chunkPath);
                            _chunks.Add(tempOrder, new StackChunk<T>(chunkPath) {CorruptRecordHandler = CorruptRecordHandler});
                        }
                    }
                    else
                    {
                        throw new Exception("more than 1 temporary file found which should not be possible.");
                    }
                }

                var headItems = _head.GetStackItems();
                if (headItems.Count > 0)
                {
                    // Example: head serials 40, 41 and 42 give 43; an empty head, as right after a
                    // roll, restarts at 0.
                    _nextSerial = headItems.Max((item) => item.Header.serial) + 1;
                }
                else
                {
                    _nextSerial = 0;
                }
            }
            
            return;
        }

        /// <summary>
        /// Runs on the calling thread, not on the scheduler. Without force, it must win the lock,
        /// deletes every chunk and temp file, and then releases the lock. With force, it skips the
        /// lock and deletes the lock file and its .pid companion instead.
        /// </summary>
        public async Task Obliterate(bool force = false)
        {
            if (!force)
            {
                if (!_lock.TryAcquireLock())
                {
                    throw new AccessViolationException("cannot establish lock");
                }
            }
            
            foreach (var file in Directory.EnumerateFiles(_path, _name + ".chunk.*"))
            {
                File.Delete(file);
            }
            foreach (var file in Directory.EnumerateFiles(_path, _name + ".temp.*"))
            {
                File.Delete(file);
            }

            var lockFile = Path.Combine(_path, _name + ".lock");
            if (force && File.Exists(lockFile))
            {
                File.Delete(lockFile);
                File.Delete(lockFile + ".pid");
            }
            // With _head null, the next operation reloads from the now empty directory and creates
            // a fresh head.
            _head = null;
            _chunks?.Clear();
            if (!force)
            {
                _lock.Dispose();
            }
        }
        
        /// <summary>
        /// Initializes the repository by loading the head and finding the nextSerial for appending
        /// </summary>
        private async Task InitializeRepositoryAsync()
        {
            // Same steps as InitializeRepository, except that the head's items are read with
            // GetStackItemsAsync.
            if (!_lock.TryAcquireLock())
            {
                throw new AccessViolationException("cannot establish lock");
            }

            if (_head == null)
            {
                _chunks = new SortedList<Int32, StackChunk<T>>();

                var files = Directory.EnumerateFiles(_path, _name + ".chunk.*");
                foreach (var file in files)
                {
                    var extension = Path.GetExtension(Path.GetFileName(file)).Substring(1);
                    if (extension == "head")
                    {
                        _head = new StackChunk<T>(file) { CorruptRecordHandler = CorruptRecordHandler };
                        continue;
                    }

                    _chunks.Add(Int32.Parse(extension), new StackChunk<T>(file) { CorruptRecordHandler = CorruptRecordHandler });
                }

                if (_head == null)
                {
                    _head = StackChunk<T>.Create(Path.Combine(_path, _name + ".chunk.head"));
                    _head.CorruptRecordHandler = CorruptRecordHandler;
                }

                // recover interrupted chunk roll
                var temps = Directory.EnumerateFiles(_path, _name + ".temp.*").ToArray();
                if (temps.Length != 0)
                {
                    if (temps.Length == 1)
                    {
                        var tempOrder = (_chunks.Count > 0 ? _chunks.Keys.Max() + 1 : 1);

                        var headCount = _head.Count();

                        var tempPath = Path.Combine(_path, _name + ".temp." + tempOrder);
                        var chunkPath = Path.Combine(_path, _name + ".chunk." + tempOrder);
                        var temp = new StackChunk<T>(tempPath) { CorruptRecordHandler = CorruptRecordHandler };
                        var recovered = false;
                        try
                        {
                            var tempCount = temp.Count();
                            if (headCount == 0 && tempCount != 0)
                            {
                                temp.Dispose();
                                File.Move(tempPath, chunkPath);
                                _chunks.Add(tempOrder, new StackChunk<T>(chunkPath) { CorruptRecordHandler = CorruptRecordHandler });
                                recovered = true;
                            }
                        }
                        catch (Exception)
                        {
                            // problem with initializing chunk, likely a corrupt file
                            temp.Truncate();
                        }

                        if (!recovered && headCount == _chunkSize)
                        {
                            temp.Truncate();
                            _head.MoveTo(temp, _chunkSize, true);
                            temp.Dispose();
                            File.Move(tempPath, chunkPath);
                            _chunks.Add(tempOrder, new StackChunk<T>(chunkPath) { CorruptRecordHandler = CorruptRecordHandler });
                        }
                    }
                    else
                    {
                        throw new Exception("more than 1 temporary file found which should not be possible.");
                    }
                }

                var headItems = await _head.GetStackItemsAsync();
                if (headItems.Count > 0)
                {
                    _nextSerial = headItems.Max((item) => item.Header.serial) + 1;
                }
                else
                {
                    _nextSerial = 0;
                }
            }
            return;
        }

        /// <summary>
        /// Deletes every numbered chunk file and empties the head file in one scheduled task;
        /// _nextSerial is not reset, so serials continue from where they were.
        /// </summary>
        public async Task ClearAsync()
        {
            await Task.Factory.StartNew(() =>
            {
                InitializeRepository();
                foreach (var kvp in _chunks)
                {
                    kvp.Value.DeletePhysicalChunk();
                }
                _chunks.Clear();
                _head.Truncate();
                return;
            }, CancellationToken.None, TaskCreationOptions.None, _scheduler);
            return;
        }
        
        public async Task ForEach(Action<StackChunk<T>.StackItem> iterator)
        {
            await ForEach((item, order) =>
            {
                iterator(item);
            });
            return;
        }
        
        /// <summary>
        /// Iterates through every item in the stack without actually popping them
        /// </summary>
        public async Task ForEach(Action<StackChunk<T>.StackItem, int> iterator)
        {
            await Task.Factory.StartNew(() =>
            {
                InitializeRepository();
                // Chunks are visited from the smallest key up, and each item is reported with its
                // chunk's key as order; the head's items come last, reversed, with order 0.
                foreach (var kvp in (_chunks.Count > 0 ? _chunks.OrderBy((pair) => pair.Key).AsEnumerable() : new List<KeyValuePair<int, StackChunk<T>>>()))
                {
                    var order = kvp.Key;
                    var chunk = kvp.Value;
                    // A chunk that was not loaded before this pass is unloaded afterwards, so each
                    // chunk ends in the loaded state it had before.
                    var loadedHere = !chunk.IsLoaded;
                    foreach (var item in chunk.GetStackItems())
                    {
                        iterator(item, order);
                    }

                    if (loadedHere)
                    {
                        chunk.Unload();
                    }
                }

                foreach (var item in _head.GetStackItems().Reverse())
                {
                    iterator(item, 0);
                }
                return;
            }, CancellationToken.None, TaskCreationOptions.None, _scheduler);
        }

        /// <summary>
        /// Completes every pending waiter after raising OnItemAdded; it runs inside Push's
        /// scheduled task.
        /// </summary>
        private void NotifyItemsAdded()
        {
            OnItemAdded?.Invoke(this, new EventArgs());
            // The list is swapped before the sources are completed, so a waiter whose continuation
            // registers again lands in the new list instead of the one being iterated.
            var waiters = _itemAddedTasks;
            _itemAddedTasks = new List<TaskCompletionSource<Object>>();
            foreach (var waiter in waiters)
            {
                // TrySetResult leaves sources that a timeout or cancellation already failed
                // untouched.
                waiter.TrySetResult(null);
            }
        }
        
        /// <summary>
        /// Adds an item to the top of the stack
        /// </summary>
        public async Task Push(T item)
        {
            await Task.Factory.StartNew(() =>
            {
                
                InitializeRepository();
                // The serial is read before the increment, so the first push on a freshly loaded
                // empty stack gets 0.
                _head.Push(item, _nextSerial++);
                // With the default chunk size of 32, the 32nd item in the head triggers a roll
                // that passes 32 to MoveTo for the next numbered chunk.
                if (_head.Count() >= _chunkSize)
                {
                    var chunkOrder = _chunks.Count > 0 ? _chunks.Keys.Max() + 1 : 1;
                    var tempPath = Path.Combine(_path, _name + $".temp.{chunkOrder}");
                    var chunkPath = Path.Combine(_path, _name + $".chunk.{chunkOrder}");
                    // Items are written to a temp file that is renamed only after it is disposed,
                    // so a crash mid-copy leaves a temp that InitializeRepository finishes or
                    // redoes, not a half-written chunk.
                    using (var newChunk = new StackChunk<T>(tempPath) {CorruptRecordHandler = CorruptRecordHandler})
                    {
                        _head.MoveTo(newChunk, _chunkSize, true);
                    }

                    File.Move(tempPath, chunkPath);
                    _chunks.Add(chunkOrder, new StackChunk<T>(chunkPath) {CorruptRecordHandler = CorruptRecordHandler});
                }
                NotifyItemsAdded();
                return;
            }, CancellationToken.None, TaskCreationOptions.None, _scheduler);
        }
    
        /// <summary>
        /// Removes an item from the top of the stack.
        /// </summary>
        public async Task<T> Pop()
        {
            // A separate scheduled load runs first; the body below calls InitializeRepository
            // again, which only re-checks the lock once _head is set.
            await _scheduler.Factory.StartNew(InitializeRepository);
            return await Task.Factory.StartNew(() =>
            {
                InitializeRepository();
                // With no chunk files, the head's items are first rolled into chunk 1; this throws
                // ArgumentOutOfRangeException when the head is empty too.
                if (_chunks.Count < 1)
                {
                    RollHeadToChunk();
                }
                
                // The chunk with the smallest key is read from; when it becomes empty, its file
                // and map entry are deleted so the next key takes over.
                var next = _chunks.OrderBy((kvp) => kvp.Key).First();
                var item = next.Value.Pop();
                
                if (next.Value.Count() < 1)
                {
                    next.Value.DeletePhysicalChunk();
                    _chunks.Remove(next.Key);
                }
                return item;
            }, CancellationToken.None, TaskCreationOptions.None, _scheduler);
        }

        /// <summary>
        /// Moves all of the head's items into a new chunk numbered after the largest key, through a
        /// temp file that is renamed afterwards as in Push; this chunk can hold fewer than
        /// _chunkSize items.
        /// </summary>
        private void RollHeadToChunk()
        {
            if (_head.Count() < 1)
            {
                throw new ArgumentOutOfRangeException("stack contains no items");
            }

            var chunkOrder = _chunks.Count > 0 ? _chunks.Keys.Max() + 1 : 1;
            var tempPath = Path.Combine(_path, _name + $".temp.{chunkOrder}");
            var chunkPath = Path.Combine(_path, _name + $".chunk.{chunkOrder}");
            using (var newChunk =
                new StackChunk<T>(tempPath, File.Create(tempPath)) {CorruptRecordHandler = CorruptRecordHandler})
            {
                _head.MoveTo(newChunk, (int) _head.Count(), true);
            }

            File.Move(tempPath, chunkPath);
            _chunks.Add(chunkOrder, new StackChunk<T>(chunkPath) {CorruptRecordHandler = CorruptRecordHandler});
        }

        public async Task<T> Peek()
        {
            await _scheduler.Factory.StartNew(InitializeRepository);
            return await Task.Factory.StartNew(() =>
            {
                InitializeRepository();
                // Peek can change files too: with no chunk files, it rolls the head into chunk 1
                // just as Pop does.
                if (_chunks.Count < 1)
                {
                    RollHeadToChunk();
                }
                
                return _chunks.OrderBy((kvp) => kvp.Key).First().Value.Peek();
            }, CancellationToken.None, TaskCreationOptions.None, _scheduler);
        }

        /// <summary>
        /// Called from Count and WaitForItemAdded, both of which queue it on the scheduler.
        /// </summary>
        private Int64 CountSync()
        {
            InitializeRepository();
            // can't just use the count of chunks value of chunks because the last chunk won't necessarly be full.
            var middleChunks = _chunks.Count > 0 ? _chunks.Count - 1 : 0;
            // Every chunk except the smallest-keyed one is counted as _chunkSize items.
            // RollHeadToChunk, which can make a smaller chunk, runs only when no chunk exists, so
            // that chunk is the smallest. Example: head 5, three chunks with 10 left in the first,
            // and chunkSize 32 give 5 + 64 + 10 = 79.
            return _head.Count() + (_chunkSize * middleChunks) +
                   (_chunks.Count > 0 ? _chunks.First().Value.Count() : 0);
        }
        /// <summary>
        /// Counts the items in the stack
        /// </summary>
        public Task<Int64> Count()
        {
            // Like the other operations, counting may load the repository and take the lock.
            return _scheduler.Factory.StartNew(() =>
            {
                return CountSync();
            });
        }

        protected virtual void Dispose(bool disposing = true)
        {
            // The scheduler is disposed before the lock is released and the head and the chunks
            // are closed.
            _scheduler.Dispose();
            _lock.Dispose();
            if (_head != null)
            {
                _head.Dispose();
                _head = null;
            }
            // A null _chunks, as when Dispose runs before any load, falls back to an empty list.
            foreach (var chunk in _chunks?.Values ?? new List<StackChunk<T>>())
            {
                chunk.Dispose();
            }
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // ReSharper disable once GCSuppressFinalizeForTypeWithoutDestructor
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Reports only the stored value, in the same chunk-then-head order as the ForEach it
        /// wraps.
        /// </summary>
        public Task ForEach(Action<T> iterator) {
            return ForEach((item) => {
                iterator(item.Item);
            });
        }
        
        /// <summary>
        /// Passes each item's serial along with its value.
        /// </summary>
        public Task ForEach(Action<T, ulong> iterator) {
            return ForEach((item) => {
                iterator(item.Item, item.Header.serial);
            });
        }

        /// <summary>
        /// Async method that waits until at least 1 item is added to the stack but does NOT pop/remove the item.
        /// </summary>
        /// <param name="timeout">A timeout for the operation.  If the timeout elapses and no item was added a TimeoutException will be thrown</param>
        /// <param name="cancellationToken">A cancellation token</param>
        public async Task WaitForItemAdded(TimeSpan? timeout = null, CancellationToken? cancellationToken = null)
        {
            // Completed by the immediate count check or by NotifyItemsAdded, or failed with an
            // exception on timeout or cancellation.
            var tcs = new TaskCompletionSource<object>();
            await _scheduler.Factory.StartNew(() =>
            {
                // An item already present completes the wait at once, without registering a
                // waiter.
                if (CountSync() > 0)
                {
                    tcs.TrySetResult(null);
                    return;
                }
                _itemAddedTasks.Add(tcs);
                return;
            });
            if (timeout != null)
            {
                // Timeout.InfiniteTimeSpan, like a null timeout, waits without limit.
                if (timeout != Timeout.InfiniteTimeSpan)
                {
                    // When the timeout elapses, the callback removes the source from the waiter
                    // list on the scheduler, and only then fails it with TimeoutException if
                    // nothing has completed it in the meantime.
                    var cts = new CancellationTokenSource(timeout.Value);
                    cts.Token.Register(() =>
                    {
                        _scheduler.Factory.StartNew(() =>
                        {
                            return _itemAddedTasks.Remove(tcs);
                        }).ContinueWith((t) =>
                        {
                            if (tcs.Task.IsCompleted == false)
                            {
                                tcs.TrySetException(new TimeoutException());
                            }
                        });
                    });
                }
            }

            if (cancellationToken != null)
            {
                // Cancellation follows the same remove-then-fail steps as the timeout, but fails
                // with TaskCanceledException.
                cancellationToken.Value.Register(() =>
                {
                    _scheduler.Factory.StartNew(() =>
                    {
                        return _itemAddedTasks.Remove(tcs);
                    }).ContinueWith((t) =>
                    {
                        if (tcs.Task.IsCompleted == false)
                        {
                            tcs.TrySetException(new TaskCanceledException());
                        }
                    });
                });
            }

            // Rethrows the TimeoutException or TaskCanceledException set by the callbacks above.
            await tcs.Task;
        }
    }
}
