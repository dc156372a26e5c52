using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using IXRIVIA.IPC.NamedPipes.Extensions;
using Newtonsoft.Json;

namespace IXRIVIA.IPC.NamedPipes
{
    /// <summary>
    /// Wraps a pipe so reads are split into frames by a message pump and all writes go through one
    /// dispatcher task, one at a time.
    /// </summary>
    public class PipeConnection : Stream, IDisposable
    {
        /// <summary>
        /// Shared by all connections; frames that span reads are combined into buffers of up to 10
        /// MiB leased from here, with at most 10 arrays kept per size bucket.
        /// </summary>
        private static readonly ArrayPool<byte> _largeBufferArrayPool = ArrayPool<byte>.Create(maxArrayLength: 10 * 1024 * 1024, maxArraysPerBucket: 10);

        private ILogger _logger = null;
        private bool disposedValue;

        public PipeStream PipeStream { get; }

        public ILogger Logger
        {
            get => _logger;
            set => _logger = value;
        }
        
        /// <summary>
        /// The token used to identify the pipe connection
        /// </summary>
        public Guid Guid { get; private set; } = Guid.NewGuid();

        /// <summary>
        /// Cancelled by Shutdown; it stops both the message pump and the dispatcher and blocks
        /// further synchronous writes.
        /// </summary>
        private readonly CancellationTokenSource _shutdownCancellation = new CancellationTokenSource();
        
        /// <summary>
        /// Shut down will wait for this task to complete, ensuring we finish reading a message to disk before disposing the pipe connection
        /// </summary>
        private readonly TaskCompletionSource<object> _messagePumpShutdownComplete = new TaskCompletionSource<object>();
        private readonly TaskCompletionSource<object> _dispatcherShutdownComplete = new TaskCompletionSource<object>();
        /// <summary>
        /// Signals the dispatcher that writes are queued; it is reset before draining, so an
        /// Enqueue that lands during a drain sets it again and is not lost.
        /// </summary>
        private readonly ManualResetEventSlim _messagesAvailable = new ManualResetEventSlim();

        /// <summary>
        /// Each entry pairs the caller's completion source with its write, so the caller's await
        /// ends with the write's own result or exception.
        /// </summary>
        private readonly ConcurrentQueue<Tuple<TaskCompletionSource<object>, Func<Task>>> _writeActions = new ConcurrentQueue<Tuple<TaskCompletionSource<object>, Func<Task>>>();

        public PipeConnection(PipeStream pipeStream, ILogger logger = null)
        {
            PipeStream = pipeStream;
            Logger = logger;
            // The dispatcher starts with the connection, but the pump does not; the owner must
            // call RunMessagePump itself.
            Task.Factory.StartNew(MessageDispatcher, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Emits a <see cref="DataFrame"/> via the <see cref="OnFrameReceived"/> event.
        /// The processors of the event will then
        /// make sure that the buffer is released when they are done with their work
        /// </summary>
        /// <param name="bytes">the source buffer to read data from</param>
        /// <param name="size">the amount of data to be read</param>
        public void Emit(ArrayPoolAutoPointer<byte> bytes, int size)
        {
            // Listeners run on the thread pool, so a slow handler does not hold up the next read,
            // and frames may get to listeners out of order.
            Task.Run(() =>
            {
                try
                {
                    // The listener takes over the buffer and must release it; the frame is valid
                    // only up to Size, which can be less than the leased array.
                    OnFrameReceived?.Invoke(this,
                                            new DataFrame()
                                            {
                                                Buffer = bytes,
                                                Size = size
                                            });
                }
                catch (Exception e)
                {
                    _logger?.LogError($"failed to invoke OnFrameReceived; message=" + e.Message);
                }
            });
        }

        /// <summary>
        /// Joins the pieces of one frame in order into a single pooled buffer. Three pieces of 10,
        /// 20 and 5 bytes give combinedSize 35, at offsets 0, 10 and 30.
        /// </summary>
        private static ArrayPoolAutoPointer<byte> Combine(byte[][] arrays, out int combinedSize)
        {
            combinedSize = arrays.Sum(a => a.Length);
            var combined = _largeBufferArrayPool.LeaseBuffer(combinedSize);
            int offset = 0;
            foreach (byte[] array in arrays)
            {
                Buffer.BlockCopy(array,
                                 0,
                                 combined.Buffer,
                                 offset,
                                 array.Length);
                offset += array.Length;
            }

            return combined;
        }

        private async Task MessageDispatcher()
        {
            _logger?.LogInformation($"message dispatcher is starting for PipeStream {PipeStream.GetHashCode()}");
            while (!_shutdownCancellation.IsCancellationRequested)
            {
                try
                {
                    // Throws when shutdown is requested; the outer catch logs this and the loop
                    // condition then ends the dispatcher.
                    await _messagesAvailable.WaitHandle.WaitOneAsync(_shutdownCancellation.Token);
                    _messagesAvailable.Reset();
                    // Shutdown stops the drain, so writes still queued are never run and their
                    // callers' tasks never complete.
                    while (!_shutdownCancellation.IsCancellationRequested && !_writeActions.IsEmpty)
                    {
                        if (_writeActions.TryDequeue(out var writeInstruction))
                        {
                            try
                            {
                                await writeInstruction.Item2.Invoke();
                                // Completes the caller only after the write has finished, which
                                // keeps writes strictly one after another.
                                writeInstruction.Item1.SetResult(null);
                            }
                            catch (Exception e)
                            {
                                writeInstruction.Item1.SetException(e);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger?.LogWarning(e, $"An unhandled exception occured in the message dispatcher for PipeStream {PipeStream.GetHashCode()}");
                }
            }

            _logger?.LogInformation($"message dispatcher is exiting for PipeStream {PipeStream.GetHashCode()}");
            // Shutdown waits on this; it is set only once the dispatcher loop has exited.
            _dispatcherShutdownComplete.SetResult(null);
        }

        /// <summary>
        /// Reads until shutdown or disconnect, splitting each read on the needle and joining pieces
        /// that span reads; it signals Shutdown when it exits.
        /// </summary>
        public async Task RunMessagePump()
        {
            // A frame larger than 10 KiB arrives over several reads and is rebuilt from the
            // partial pieces.
            var buffer = new byte[10*1024];

            var partialFrame = new List<byte[]>(1024);

            while (!_shutdownCancellation.IsCancellationRequested && PipeStream.IsConnected)
            {
                try
                {
                    int bytesRead;
                    // Each read is abandoned after 500 ms, so the loop checks the shutdown flag at
                    // least that often even when the pipe is idle.
                    using (CancellationTokenSource timeoutCts = new CancellationTokenSource(500))
                    using (CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, _shutdownCancellation.Token))
                    {
                        bytesRead = await PipeStream.ReadAsync(buffer, 0, buffer.Length, linkedCts.Token);
                    }

                    // No bytes read is the end of the stream: the peer has closed its end.
                    if (bytesRead == 0)
                    {
                        break;
                    }
                    // there are two scenarios here:
                    // 1) we receive data larger than the buffer size, so we build up a partial frame to emit as soon as the full frame has been read
                    // 2) we receive multiple frames, so we need to emit all of them

                    var chunker = new ByteArrayChunker(memory: buffer,
                                                       delimiter: 10,
                                                       start: 0,
                                                       length: bytesRead);

                    while(chunker.MoveNext())
                    {
                        // Add any data to be processed from the previous partial frame:
                        if (partialFrame.Count > 0)
                        {
                            // The first complete chunk after a carried-over remainder ends that
                            // frame, so it is joined with the earlier pieces.
                            partialFrame.Add(chunker.Current);
                            // emit frame:
                            if (partialFrame.Count > 0)
                            {
                                var bytes = Combine(partialFrame.ToArray(), out var size);
                                Emit(bytes, size);
                            }

                            partialFrame.Clear();
                        }
                        else
                        {
                            // An empty chunk, for example two needles in a row, is skipped rather
                            // than sent as an empty frame.
                            if (chunker.Current.Length > 0)
                            {
                                Emit(new ArrayPoolAutoPointer<byte>(chunker.Current), chunker.Current.Length);
                            }
                        }
                    }

                    // Build up the partial frame for the next read
                    if (chunker.HasRemainder)
                    {
                        // Trailing bytes with no needle yet are kept until a later read ends the
                        // frame; several reads without a needle add several pieces.
                        partialFrame.Add(chunker.Remainder);
                    }
                }
                catch (OperationCanceledException)
                {
                    // A timeout only retries the read; only shutdown ends the loop.
                    if (_shutdownCancellation.Token.IsCancellationRequested)
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    // Other errors are logged and the loop goes on while the pipe is still
                    // connected.
                    _logger?.LogError($"unhandled {e.GetType().Name} running message pump for `{Guid}`; message={e.Message}");
                }
            }

            _messagePumpShutdownComplete.SetResult(null);
        }

        public event EventHandler<DataFrame> OnFrameReceived;

        /// <summary>
        /// Schedules an action to run on the PipeStream. Any write operation must be scheduled this way as PipeStream
        /// does not support multiple writes at the same time
        /// </summary>
        /// <param name="operation">the synchronous operation to run</param>
        /// <returns></returns>
        public Task EnqueueWriteOperation(Action operation)
        {
            return EnqueueWriteOperation(() =>
            {
                operation();
                return Task.FromResult<object>(null);
            });
        }
        
        /// <summary>
        /// Schedules an action to run on the PipeStream. Any write operation must be scheduled this way as PipeStream
        /// does not support multiple writes at the same time
        /// </summary>
        /// <param name="asyncOperation">the asynchronous operation to run</param>
        /// <returns></returns>
        public async Task EnqueueWriteOperation(Func<Task> asyncOperation)
        {
            // The caller's task ends when the dispatcher has run this operation; after shutdown it
            // may never end.
            var tcs = new TaskCompletionSource<object>();
            _writeActions.Enqueue(Tuple.Create(tcs, asyncOperation));
            _messagesAvailable.Set();
            await tcs.Task;
        }

        public async Task WriteAsync(byte[] data, CancellationToken cancellationToken)
        {
            await EnqueueWriteOperation(() => PipeStream.WriteAsync(data, 0, data.Length, cancellationToken));
        }

        /// <summary>
        /// When shutting down it will attempt to close the connection
        /// gracefully by waiting until the underlying incoming message handler to be done with its work
        /// </summary>
        /// <param name="toWait">the maximum amount of time to wait when disconnecting gracefully</param>
        /// <returns></returns>
        public async Task Shutdown(TimeSpan toWait)
        {
            _logger?.LogInformation($"shutdown requested for connection {Guid}");
            // The timeout bounds both the terminate write and the waits for the pump and
            // dispatcher.
            using var cancellationTokenSource = new CancellationTokenSource(toWait);

            CancellationToken token = cancellationTokenSource.Token;
            
            // When the time runs out, both completion signals are forced so Shutdown continues
            // even if a loop is stuck.
            token.Register(delegate
                           {
                               if (!_messagePumpShutdownComplete.Task.IsCompleted)
                               {
                                   _logger?.LogWarning("message pump shutdown did not complete in a timely manner, moving on...");
                                   _messagePumpShutdownComplete.TrySetResult(null);
                               }

                               if (!_dispatcherShutdownComplete.Task.IsCompleted)
                               {
                                   _logger?.LogWarning("message dispatcher shutdown did not complete in a timely manner, moving on...");
                                   _dispatcherShutdownComplete.TrySetResult(null);
                               }
                           });
            
            // important to send this so both message pump and dispatcher are there to respond to the message first 
            var trm = new PipeMessageEnvelope
                      {
                          Type = PipeMessageEnvelopeType.Trm, 
                          Mode = MessageMode.FireAndForget
                      };
            
            var messageBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(trm));
            // A trailing newline marks the end of the terminate message for the receiver.
            var terminator = "\n"u8.ToArray();

            var bytes = new byte[messageBytes.Length + terminator.Length];
            int offset = 0;
            new Span<byte>(messageBytes).CopyTo(new Span<byte>(bytes).Slice(offset, messageBytes.Length));
            offset += messageBytes.Length;
            new Span<byte>(terminator).CopyTo(new Span<byte>(bytes).Slice(offset, terminator.Length));
            offset += terminator.Length;
            
            // The terminate message is queued before cancelling, so the dispatcher is still
            // running and sends it first; a peer that is gone or a write past the timeout does
            // not stop the shutdown.
            try
            {
                await WriteAsync(bytes, cancellationTokenSource.Token);
            }
            catch (Exception e)
            {
                _logger?.LogWarning(e, $"failed to send the terminate message on connection {Guid}");
            }

            _shutdownCancellation.Cancel();

            // wait for events:
            await _messagePumpShutdownComplete.Task;
            // If RunMessagePump was never started, this wait ends only when the timeout forces the
            // pump signal.
            await _dispatcherShutdownComplete.Task;

            // The pipe is disposed only after both loops have stopped or the timeout has passed.
            PipeStream.Dispose();
        }

        public Task Abort()
        {
            _logger?.LogInformation($"abort requested for connection {Guid}");
            // Disposes the pipe at once, without sending a terminate message or waiting for the
            // loops.
            PipeStream.Dispose();
            return Task.FromResult<object>(null);
        }

        #region System.IO.Stream overrides

        public bool IsConnected => PipeStream.IsConnected;

        /// <summary>
        /// Reading goes through RunMessagePump and OnFrameReceived, not through Stream.Read.
        /// </summary>
        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => throw new NotImplementedException();

        public override long Position
        {
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        PipeStream?.Dispose();
                    }

                    disposedValue = true;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        public new void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        public override void Flush()
        {
            PipeStream.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotImplementedException();
        }

        public override void SetLength(long value)
        {
            throw new NotImplementedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotImplementedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Synchronous writes bypass the dispatcher queue, so callers must use
            // EnqueueWriteOperation to avoid overlapping a queued write.
            if (_shutdownCancellation.IsCancellationRequested || !PipeStream.IsConnected)
            {
                throw new TaskCanceledException();
            }
            PipeStream.Write(buffer, offset, count);
        }
        #endregion
    }
}
