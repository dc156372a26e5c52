/*
 * Keeps a first-in, first-out queue of items in numbered block files named
 * "<name>.block.NNNNNNNN", reading from a head block and appending to a tail block. Every public
 * operation runs as a task on _scheduler and first calls InitializeRepository, which tries the
 * file lock and, when no head is open, opens the lowest and highest numbered files as head and
 * tail. Push rolls the tail over to a new block once it is full. Shift drains the head and deletes
 * each emptied block before moving on, and Peek walks the blocks without removing anything.
 * Callers waiting in WaitForItemAdded are released by NotifyItemsAdded after each push.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using IXRIVIA.Persistence.Common;

namespace IXRIVIA.Persistence.DiskQueue
{
    /// <summary>
    /// _head and _tail may refer to the same QueueBlock object, so code that disposes or replaces
    /// one of them checks for that sharing first.
    /// </summary>
    public class DiskQueue<T> : IDisposable, IPersistentQueue<T>
    {
        /// <summary>
        /// Every change to the block fields and to _itemAddedTasks is made inside tasks started on
        /// this scheduler's Factory.
        /// </summary>
        private readonly OrderedTaskScheduler _scheduler;
        private readonly string _path;
        private readonly string _name;
        private readonly int _blockSize;
        private readonly ILock _lock;
        private QueueBlock<T> _head;
        private QueueBlock<T> _tail;
        public event EventHandler OnItemAdded;

        /// <summary>
        /// Handed to every QueueBlock that this queue creates or loads.
        /// </summary>
        public Func<QueueItemHeader, byte[], T> CorruptRecordHandler { get; set; }

        /// <summary>
        /// With no directoryPath the block files live next to the executing assembly. With no lock,
        /// a FileLock on "&lt;name&gt;.lock" in that directory is used. blockSize is the rollover
        /// limit for a tail block and also the count that Count assumes for each middle block.
        /// </summary>
        public DiskQueue(string name, string directoryPath = null, int blockSize = 1024, ILock @lock = null)
        {
            _scheduler = new OrderedTaskScheduler($"persistent-queue-scheduler-{this.GetHashCode()}");
            _path = directoryPath ?? System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            _name = name;
            _blockSize = blockSize;
            _lock = @lock ?? new FileLock(System.IO.Path.Combine(_path, _name + ".lock"));
        }

        /// <summary>
        /// Completion sources of callers waiting in WaitForItemAdded; they are added and removed
        /// only inside scheduler tasks and emptied by NotifyItemsAdded.
        /// </summary>
        private readonly List<TaskCompletionSource<object>> _itemAddedTasks = new List<TaskCompletionSource<object>>();

        /// <summary>
        /// Runs at the start of every scheduled operation, so the lock is tried on each call and an
        /// AccessViolationException is thrown when it can't be taken. Block files are scanned only
        /// while _head is null, which is on first use or after DeleteBlocksAndReset.
        /// </summary>
        private void InitializeRepository()
        {
            if (!_lock.TryAcquireLock())
            {
                throw new AccessViolationException("cannot establish lock");
            }

            if (_head == null)
            {
                _tail?.Dispose();
                // Sorting by file name orders the blocks numerically because ids are zero-padded
                // to eight digits, e.g. 00000009 sorts before 00000010.
                var files = Directory.EnumerateFiles(_path, _name + ".block.*").OrderBy(file => System.IO.Path.GetFileName(file));
                var firstFile = files.FirstOrDefault();
                var lastFile = files.LastOrDefault();

                // With no block files on disk, a fresh block 00000000 is created and serves as
                // both head and tail.
                if (string.IsNullOrEmpty(firstFile))
                {
                    _head = _tail = QueueBlock<T>.Create(System.IO.Path.Combine(_path, _name + ".block.00000000"), _blockSize, CorruptRecordHandler);
                }
                else if (firstFile == lastFile)
                {
                    _head = _tail = QueueBlock<T>.Load(firstFile, _blockSize, CorruptRecordHandler);
                }
                else
                {
                    _head = QueueBlock<T>.Load(firstFile, _blockSize, CorruptRecordHandler);
                    _tail = QueueBlock<T>.Load(lastFile, _blockSize, CorruptRecordHandler);
                }

                // handle the case in which the last item to be read finally dequeued the last entry in the last file,
                // Load() will always return the last block which may now be empty because we dequeued it earlier.
                // this is now a legit case because we are waiting for new items when we acquired an empty last block
                // but when we reload it on each call to init, then reset it to the first (empty) block in the sequence
                // we need to reset it as a fresh root block at index #0.
                if (_head == _tail && _head.Count() < 1 && _head.BlockId != 0)
                {
                    _head.DeleteBlock();
                    _head = _tail = QueueBlock<T>.Create(System.IO.Path.Combine(_path, _name + ".block.00000000"), _blockSize, CorruptRecordHandler);
                }
            }
        }

        /// <summary>
        /// Disposes the scheduler and the lock before the blocks; the disposing flag is not read.
        /// </summary>
        protected virtual void Dispose(bool disposing = true)
        {
            _scheduler.Dispose();
            _lock.Dispose();

            // if we don't do this then the single disposable will be
            // disposed twice because both TAIL and HEAD point at the
            // same block and disposing it twice will cause an access
            // exception
            if (_head == _tail)
                _tail = null;

            if (_head != null)
            {
                _head.Dispose();
                _head = null;
            }

            if (_tail != null)
            {
                _tail.Dispose();
                _tail = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This blocks until the queue contains at least 1 entry or the given timeout has passed.
        /// </summary>
        public async Task WaitForItemAdded(TimeSpan? timeout = null, System.Threading.CancellationToken? cancellationToken = null)
        {
            // Completes at once when the queue already holds items. Otherwise the source is parked
            // in _itemAddedTasks until a push, the timeout or the token completes it. The check
            // and the registration run together as one scheduler task.
            var tcs = new System.Threading.Tasks.TaskCompletionSource<object>();

            await _scheduler.Factory.StartNew(async () =>
            {
                var count = await Count();
                if (count > 0)
                {
                    tcs.TrySetResult(null);
                }
                else
                {
                    _itemAddedTasks.Add(tcs);
                }
            }).Unwrap();

            if (timeout != null
                && timeout != System.Threading.Timeout.InfiniteTimeSpan)
            {
                // On timeout the source is first removed from _itemAddedTasks on the scheduler and
                // then faulted with TimeoutException, unless a push already completed it. cts is
                // disposed inside that scheduled removal.
                var cts = new System.Threading.CancellationTokenSource(timeout.Value);
                cts.Token.Register(() =>
                {
                    _scheduler.Factory.StartNew(() =>
                    {
                        _itemAddedTasks.Remove(tcs);
                        cts.Dispose();
                    }).ContinueWith(t => // per https://devblogs.microsoft.com/pfxteam/pitfalls-of-cancellationtoken/
                    {
                        if (!tcs.Task.IsCompleted)
                        {
                            tcs.TrySetException(new TimeoutException());
                        }
                    });
                });
            }

            if (cancellationToken != null)
            {
                // Cancellation follows the same remove-then-fault order but faults with
                // TaskCanceledException.
                cancellationToken.Value.Register(() => _scheduler.Factory.StartNew(() => _itemAddedTasks.Remove(tcs))
                    .ContinueWith(t => // per https://devblogs.microsoft.com/pfxteam/pitfalls-of-cancellationtoken/
                    {
                        if (!tcs.Task.IsCompleted)
                        {
                            tcs.TrySetException(new TaskCanceledException());
                        }
                    }));
            }

            // Rethrows TimeoutException or TaskCanceledException when either path faulted the
            // source.
            await tcs.Task;
        }

        /// <summary>
        /// force skips the lock check that Clear performs; both paths end in DeleteBlocksAndReset
        /// on the scheduler.
        /// </summary>
        public Task Destroy(bool force = false)
        {
            if (force)
            {
                return _scheduler.Factory.StartNew(DeleteBlocksAndReset);
            }
            else
            {
                return Clear();
            }
        }

        /// <summary>
        /// Closes the open blocks and deletes every block file, highest id first. With _head null
        /// afterwards, the next operation recreates block 00000000 through InitializeRepository.
        /// </summary>
        private void DeleteBlocksAndReset()
        {
            _head?.Dispose();
            _tail?.Dispose();
            _head = _tail = null;

            var files = Directory.EnumerateFiles(_path, _name + ".block.*").OrderBy(file => System.IO.Path.GetFileName(file)).Reverse();
            foreach (var file in files)
            {
                File.Delete(file);
            }
        }

        public Task Clear()
        {
            return _scheduler.Factory.StartNew(() =>
            {
                if (!_lock.TryAcquireLock())
                {
                    throw new AccessViolationException("cannot establish lock");
                }

                DeleteBlocksAndReset();
            });
        }

        /// <summary>
        /// Raises OnItemAdded and then completes every waiting source. The list is copied and
        /// cleared before any source is completed, so each waiter is released only once.
        /// </summary>
        private void NotifyItemsAdded()
        {
            OnItemAdded?.Invoke(this, new EventArgs());
            var tasks = _itemAddedTasks.ToArray();
            _itemAddedTasks.Clear();

            foreach (var tcs in tasks)
            {
                tcs.TrySetResult(null);
            }
        }

        public Task Push(T item)
        {
            return _scheduler.Factory.StartNew(() =>
            {
                InitializeRepository();

                // The tail rolls over once it holds _blockSize records, deletions included.
                // Example: with a block size of 1024 and a full tail with id 3, a new block
                // 00000004 becomes the tail. The old tail is left open when it is also the head,
                // because reads still use it.
                if (_tail.CountWithDeletions() >= _blockSize)
                {
                    var nextName = (_tail.BlockId + 1).ToString().PadLeft(8, '0');
                    var nextFilePath = System.IO.Path.Combine(_path, _name + ".block." + nextName);
                    if (_tail != _head)
                    {
                        _tail.Dispose();
                    }

                    _tail = QueueBlock<T>.Create(nextFilePath, _blockSize, CorruptRecordHandler);
                }

                _tail.Push(item);

                // Waiters are released only after the item has been written to the tail.
                this.NotifyItemsAdded();
            });
        }

        /// <summary>
        /// Removes up to count items from the front (default 1) and returns fewer when the queue
        /// runs out. A count of zero or less returns an empty array.
        /// </summary>
        public Task<T[]> Shift(int? count = null)
        {
            return _scheduler.Factory.StartNew(() =>
            {
                count = count ?? 1;
                InitializeRepository();

                var items = new List<T>();
                while (items.Count < count)
                {
                    if (_head.Count() < 1) // this block in the queue is empty, move the queue to the next segment
                    {
                        // The emptied head file is deleted before the next block is chosen.
                        // Example: head id 4 leads to a search for suffix 00000005, which is
                        // compared with the tail's extension ".00000005" minus its dot.
                        var nextSegmentId = _head.BlockId + 1;
                        var nextSegmentName = nextSegmentId.ToString().PadLeft(8, '0');
                        var nextSegmentPath = System.IO.Path.Combine(_path, _name + ".block." + nextSegmentName);
                        _head.DeleteBlock();
                        if (_head == _tail) // we're going to read the end of the queue
                        {
                            // waiting for new entries, reset head and tail to an empty block
                            _head = _tail = QueueBlock<T>.Create(System.IO.Path.Combine(_path, _name + ".block.00000000"), _blockSize, CorruptRecordHandler);
                            break; //end of queue
                        }
                        // else switch to next block
                        else if (nextSegmentName == System.IO.Path.GetExtension(_tail.BlockFilePath).Substring(1))
                        {
                            // Head and tail now share one object, which Dispose and Push account
                            // for.
                            _head = _tail;
                        }
                        else if (File.Exists(nextSegmentPath))
                        {
                            _head = QueueBlock<T>.Load(nextSegmentPath, _blockSize, CorruptRecordHandler);
                        }
                        else
                        {
                            // No successor file exists, so the queue restarts as a single empty
                            // block 00000000.
                            _head = _tail = QueueBlock<T>.Create(System.IO.Path.Combine(_path, _name + ".block.00000000"), _blockSize, CorruptRecordHandler);
                            break; //end of queue
                        }
                    }

                    // Always reads index 0 of the head, passing true where Peek passes false. The
                    // next pass of the loop checks the head's Count() again before reading.
                    items.Add(_head.ReadAt(0, true));
                }

                return items.ToArray();
            });
        }

        /// <summary>
        /// Returns up to count items from the front without removing them, crossing into later
        /// block files as needed.
        /// </summary>
        public Task<T[]> Peek(int? count = null)
        {
            return _scheduler.Factory.StartNew(() =>
            {
                count = count ?? 1;
                InitializeRepository();

                var currentBlock = _head;
                var items = new List<T>();
                int i = 0;
                while (items.Count < count)
                {
                    // Only a non-tail block hands over to the next file; once the walk reaches the
                    // tail, it stops at the tail's Count().
                    if (currentBlock != _tail && i >= currentBlock.Count()) // block file exhausted, load next block
                    {
                        var nextName = (currentBlock.BlockId + 1).ToString().PadLeft(8, '0');
                        // Blocks loaded here only for peeking are closed when the walk leaves
                        // them; head and tail stay open for other operations.
                        if (currentBlock != _head && currentBlock != _tail)
                        {
                            currentBlock?.Dispose();
                        }

                        currentBlock = null;

                        // detect if this block is actual the next edit block
                        if (nextName == System.IO.Path.GetExtension(_tail.BlockFilePath).Substring(1))
                        {
                            currentBlock = _tail;
                            i = 0;
                        }
                        else // check if it's some other block file
                        {
                            var nextFile = System.IO.Path.Combine(_path, _name + ".block." + nextName);
                            if (File.Exists(nextFile))
                            {
                                currentBlock = QueueBlock<T>.Load(nextFile, _blockSize, CorruptRecordHandler);
                                i = 0;
                            }
                        }
                    }

                    // Stops when no next block was found or the current block has no record at
                    // index i.
                    if (currentBlock == null || i >= currentBlock.Count())
                    {
                        // we've reached the end of the queue
                        Console.WriteLine("index >= currentBlock.Count()");
                        break;
                    }

                    items.Add(currentBlock.ReadAt(i, false));
                    ++i;
                }

                // Closes the last block loaded temporarily by the walk, if there is one.
                if (currentBlock != _head && currentBlock != _tail)
                {
                    currentBlock?.Dispose();
                }

                return items.ToArray();
            });
        }

        /// <summary>
        /// Counts records without opening the middle blocks: each block file other than head and
        /// tail is counted as holding exactly _blockSize records. Example: head 00000002, tail
        /// 00000005, a block size of 1024 and files 2 to 5 give 2 × 1024 plus the head and tail
        /// counts.
        /// </summary>
        public Task<long> Count()
        {
            return _scheduler.Factory.StartNew(() =>
            {
                InitializeRepository();

                // Block ids come from the file extension, e.g. ".00000002" parses to 2.
                var headBlockId = long.Parse(System.IO.Path.GetExtension(_head.BlockFilePath).Substring(1));
                var tailBlockId = long.Parse(System.IO.Path.GetExtension(_tail.BlockFilePath).Substring(1));
                var fullPayloadBlocks = Directory.EnumerateFiles(_path, _name + ".block.*")
                    .Where(blockName =>
                    {
                        var blockId = long.Parse(System.IO.Path.GetExtension(blockName).Substring(1));
                        return blockId != headBlockId && blockId != tailBlockId;
                    })
                    .Count();

                var fullPayloadCount = _blockSize * fullPayloadBlocks;

                // When head and tail are the same block, its count is added only once.
                var remainder= (headBlockId == tailBlockId) ? _head.Count() : (_head.Count() + _tail.Count());

                return fullPayloadCount + remainder;
            });
        }
    }
}
