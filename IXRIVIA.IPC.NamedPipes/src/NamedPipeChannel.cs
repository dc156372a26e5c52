/*
 * Carries typed messages over a named-pipe handler as newline-terminated JSON envelopes, either
 * broadcast to every connection or sent to one peer and awaited until the peer replies with an Ack
 * or Exc envelope. Outgoing acknowledged sends register a TaskCompletionSource under a fresh
 * correlation id, and Handler_OnMessageReceived completes or fails it when the matching reply
 * arrives. Messages queued through EnqueueMessage are drained by a long-running background loop
 * that wakes on a signal raised by new work, a peer connection or disposal. Incoming Msg envelopes
 * are wrapped and raised to subscribers, with an automatic or manual acknowledgment. Dispose stops
 * the loop first and only then detaches from the handler.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXRIVIA.IPC.NamedPipes
{
    /// <summary>
    /// Generic over the outgoing message type and the type an Ack payload is converted to; all
    /// transport work goes through the injected handler and its PipeConnection objects.
    /// </summary>
    public class NamedPipeChannel<TMessage, TResponse> : IDisposable, ILoggable where TMessage : class
    {
        #region fields

        /// <summary>
        /// Cancelled only by Dispose; the queue loop checks it after each wake-up to decide whether
        /// to exit.
        /// </summary>
        private readonly CancellationTokenSource _shutdownCts = new CancellationTokenSource();
        /// <summary>
        /// Started in the constructor on a dedicated long-running thread and awaited synchronously
        /// by Dispose.
        /// </summary>
        private readonly Task _queueProcessorTask;
        /// <summary>
        /// Wake-up signal for the queue loop, set by EnqueueMessage, by a peer connecting and by
        /// Dispose; the loop resets it before draining.
        /// </summary>
        private readonly ManualResetEventSlim _workAvailable = new ManualResetEventSlim();

        private readonly ConcurrentQueue<PipeMessageEnvelope> _messageQueue =
            new ConcurrentQueue<PipeMessageEnvelope>();

        /// <summary>
        /// Pending acknowledged sends keyed by correlation id; an entry is removed by the first Ack
        /// or Exc that carries its id.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, TaskCompletionSource<PipeMessageEnvelope>> _messageCompletions =
            new ConcurrentDictionary<Guid, TaskCompletionSource<PipeMessageEnvelope>>();

        #endregion

        public bool AutoAcknowledge { get; set; } = true;

        /// <summary>
        /// Subscribes to the handler before starting the queue loop, so the loop never runs against
        /// a channel that has not yet hooked the handler's events.
        /// </summary>
        public NamedPipeChannel(INamedPipeChannelHandler handler)
        {
            _handler = handler;
            _handler.OnMessageReceived += Handler_OnMessageReceived;
            _handler.OnPeerConnected += Handler_OnPeerConnected;
            _handler.OnPeerDisconnected += Handler_OnPeerDisconnected;
            _queueProcessorTask = Task.Factory.StartNew(QueueProcessor, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Drains the queue in passes: each pass starts only after the signal is set and at least
        /// one peer is connected, and ends when the queue is empty or when a message that already
        /// failed in this pass comes round again.
        /// </summary>
        private void QueueProcessor()
        {
            var random = new Random();
            while (true)
            {
                // The 250 ms timeout only makes the loop poll the signal again; shutdown is
                // noticed only once the signal is actually set.
                if (!_workAvailable.Wait(250))
                {
                    continue;
                }

                // Resetting before the drain means a Set raised during the pass triggers another
                // pass instead of being lost.
                _workAvailable.Reset();
                
                if (_shutdownCts.IsCancellationRequested)
                {
                    break;
                }

                // With no connected peer the queue is left as it is; Handler_OnPeerConnected sets
                // the signal again so the waiting messages go out then.
                if (!Peers.Any(p => p.IsConnected))
                {
                    continue;
                }

                // Id of the acknowledged message that no peer accepted in this pass, used to stop
                // the pass instead of cycling that message forever.
                Guid? failedCorrelationId = null;
                while (!_messageQueue.IsEmpty)
                {
                    PipeMessageEnvelope envelope = null;
                    // Only this loop dequeues, so once IsEmpty is false the spin ends on the first
                    // attempt in practice.
                    SpinWait.SpinUntil(() => _messageQueue.TryDequeue(out envelope));
                    if (envelope == null)
                    {
                        throw new NullReferenceException("impossible condition: envelope is null");
                    }
                    
                    // Example: A fails on every peer and is requeued behind B; after B is sent, A
                    // comes up again, matches this id, is requeued once more and the pass ends
                    // until the next signal.
                    if (failedCorrelationId != null && failedCorrelationId.Value == envelope.CorrelationId)
                    {
                        // back in the queue for the next pass
                        _messageQueue.Enqueue(envelope);
                        break;
                    }

                    switch (envelope.Mode)
                    {
                        case MessageMode.FireAndForget:
                            try
                            {
                                // Each queued broadcast is bounded by a 500 ms token, and a
                                // failure is only logged, so a broadcast message is dropped rather
                                // than retried.
                                using var cts = new CancellationTokenSource(500);
                                if (!(envelope.Data is TMessage msg))
                                {
                                    throw new NullReferenceException("envelope data is null");
                                }
                                
                                Broadcast(msg, cts.Token).Wait();
                            }
                            catch (Exception e)
                            {
                                _logger?.LogError(e, "failed to send queued broadcast message");
                            }

                            break;
                        case MessageMode.RequireAcknowledgment:
                            // Queued acknowledged messages must be unaddressed; EnqueueMessage
                            // always stores Guid.Empty, so this branch only discards envelopes
                            // built elsewhere.
                            if (envelope.ClientId != Guid.Empty)
                            {
                                _logger?.LogWarning(
                                    $"discarding directly addressed queued message with correlation id`{envelope.CorrelationId}`; this delivery mode is not supported");
                                // Continues the drain loop, so the discarded message is not
                                // requeued.
                                continue;
                            }

                            var succeeded = false;
                            // Peers are tried in random order and the first one that acknowledges
                            // wins, which spreads queued work across connections.
                            foreach (var connection in Peers.OrderBy(_ => random.Next()))
                            {
                                try
                                {
                                    using var cts = new CancellationTokenSource(500);
                                    // The 500 ms token cancels the acknowledgment delay, so a peer
                                    // that does not answer within 500 ms counts as a failure and
                                    // the next peer is tried.
                                    SendMessage(connection, envelope, cancellationToken: cts.Token).Wait();
                                    succeeded = true;
                                    break;
                                }
                                catch (Exception)
                                {
                                    // ignore
                                }
                            }

                            // Failing on every peer requeues the message and records its id, which
                            // ends the pass when it is reached again.
                            if (!succeeded)
                            {
                                failedCorrelationId = envelope.CorrelationId;
                                _messageQueue.Enqueue(envelope);
                            }

                            break;
                    }
                }
            }
            
            // Reached only after shutdown; anything still queued is lost with the channel.
            if (!_messageQueue.IsEmpty)
            {
                _logger?.LogWarning(
                    $"terminating non-empty message queue; dropping {_messageQueue.Count} message(s) on the floor"); 
            }
            
        }

        private void Handler_OnPeerDisconnected(object sender, Guid e)
        {
            OnPeerDisconnected?.Invoke(sender, e);
        }

        private void Handler_OnPeerConnected(object sender, Guid e)
        {
            // messages queued while no peer could take them are sent now
            _workAvailable.Set();
            OnPeerConnected?.Invoke(sender, e);
        }

        private void Handler_OnMessageReceived(object sender, PipeMessageEnvelope envelope)
        {
            // The handler must raise this event with the receiving PipeConnection as sender;
            // replies are routed back through that connection.
            if (!(sender is PipeConnection connection))
            {
                throw new ArgumentException("impossible condition: argument sender of method Handler_OnMessageReceived is null");
            }

            switch (envelope.Type)
            {
                case PipeMessageEnvelopeType.Trm:
                    // the peer ends this connection only; a server goes on serving its other peers
                    connection.Abort();
                    break;
                case PipeMessageEnvelopeType.Ack:
                    // Removing the entry first makes a duplicate Ack for the same id find nothing
                    // and fall through to the warning.
                    if (_messageCompletions.TryRemove(envelope.CorrelationId, out var tcs))
                    {
                        // Completing on a pool thread keeps the awaiting sender's continuation
                        // from running inline on the thread that delivered the Ack.
                        Task.Run(() => tcs?.SetResult(envelope));
                    }
                    else
                    {
                        _logger?.LogWarning(
                            $"received ack for enveloped with CorrelationId {envelope.CorrelationId}, but no completions are registered");
                    }

                    break;
                case PipeMessageEnvelopeType.Exc:
                    if (_messageCompletions.TryRemove(envelope.CorrelationId, out var excTcs))
                    {
                        // The payload has the shape written by Exc: an object with Type holding
                        // the exception's full type name and E holding the serialized exception.
                        var wrapped = envelope.Data as JObject;
                        var type = wrapped?.Property("Type")?.Value.ToString();
                        if (type == null)
                        {
                            excTcs.SetException(
                                new ArgumentException(
                                    $"received unknown exception type for correlation id `{envelope.CorrelationId}`"));
                        }
                        else
                        {
                            // If the name cannot be resolved in this process or is not an
                            // Exception type, the sender is failed with an ArgumentException
                            // instead of the remote exception.
                            var exceptionType = Type.GetType(type);
                            if (null == exceptionType || !typeof(Exception).IsAssignableFrom(exceptionType))
                            {
                                excTcs.SetException(
                                    new ArgumentException(
                                        $"received unknown exception type `{type}` for correlation id `{envelope.CorrelationId}`"));
                            }
                            else
                            {
                                try
                                {
                                    // A missing or non-Exception E value throws here and is turned
                                    // into the sender's failure by the catch below.
                                    if (!(wrapped?.Property("E")?.Value.ToObject(exceptionType) is Exception exception))
                                    {
                                        throw new ArgumentException(
                                            $"received exception of type `{type}` for correlation id `{envelope.CorrelationId}` but no exception data was present");
                                    }

                                    excTcs?.SetException(exception);
                                }
                                catch (Exception e)
                                {
                                    // the sender gets the decoding failure instead of waiting for its timeout
                                    excTcs.TrySetException(e);
                                }
                            }
                        }
                    }

                    break;
                case PipeMessageEnvelopeType.Msg:
                    // The wrapper records the sending connection's Guid, which Ack and Exc later
                    // use to find the connection to reply on.
                    var message = new PipeMessage<TMessage>(envelope, connection.Guid);
                    if (AutoAcknowledge)
                    {
                        // With auto-acknowledgment the Ack is started before subscribers run and
                        // is not awaited, so the sender is released whatever the handler does.
                        Ack(message);
                    }

                    try
                    {
                        OnMessageReceived?.Invoke(connection, message);
                    }
                    catch (Exception e)
                    {
                        // A handler failure can be reported to the sender only when no Ack went
                        // out and the message carries a correlation id; otherwise it is only
                        // logged.
                        if (AutoAcknowledge || message.CorrelationId == Guid.Empty)
                        {
                            var why = AutoAcknowledge ? "already acknowledged" : "fire-and-forget";
                            _logger?.LogWarning(e, $"channel message handler threw an exception but the message was {why}");
                        }
                        else
                        {
                            Exc(message, e);
                        }
                    }

                    break;

                default:
                    // ignore
                    break;
            }
        }

        public event EventHandler<PipeMessage<TMessage>> OnMessageReceived;
        public event EventHandler<Guid> OnPeerConnected;
        public event EventHandler<Guid> OnPeerDisconnected;

        public bool Is(PipeState state)
        {
            // Once Dispose has cleared the handler this comparison is never true, so every state
            // test returns false.
            return state == _handler?.State;
        }

        public async Task Broadcast(TMessage message, CancellationToken? cancellationToken = null)
        {
            // Broadcast envelopes keep an empty correlation id, so receiving channels send no Ack
            // or Exc back for them.
            var envelope = new PipeMessageEnvelope
                {Type = PipeMessageEnvelopeType.Msg, Mode = MessageMode.FireAndForget, Data = message};
            if (_handler != null)
            {
                // Sends to all connections at once and finishes when every send finishes; the
                // first failing send makes the returned task fault.
                await Task.WhenAll(_handler.Connections.Select(connection =>
                    SendMessage(connection, envelope, MessageMode.FireAndForget,
                        cancellationToken ?? CancellationToken.None)));
            }
        }

        public async Task<TResponse> SendMessage(PipeConnection connection, PipeMessageEnvelope message,
            MessageMode mode = MessageMode.RequireAcknowledgment, CancellationToken? cancellationToken = null)
        {
            switch (mode)
            {
                case MessageMode.FireAndForget:
                    await SendMessage_FireAndForget(connection, message, cancellationToken);
                    // A fire-and-forget send has no reply, so the result is the default of
                    // TResponse.
                    return default;
                case MessageMode.RequireAcknowledgment:
                    return await SendMessage_RequireAcknowledgment(connection, message, cancellationToken);
                default:
                    throw new InvalidOperationException("invalid MessageMode");
            }
        }

        /// <summary>
        /// Null clientId queues a fire-and-forget broadcast; Guid.Empty queues an acknowledged
        /// message that the loop hands to one connected peer; any other id is rejected.
        /// </summary>
        public void EnqueueMessage(Guid? clientId, TMessage message)
        {
            if (clientId != null && clientId.Value != Guid.Empty)
            {
                throw new InvalidOperationException("cannot enqueue a message for a specific client id");
            }

            // The correlation id set here is replaced with a fresh one each time
            // SendMessage_RequireAcknowledgment sends the envelope.
            _messageQueue.Enqueue(new PipeMessageEnvelope
            {
                Mode = clientId == null ? MessageMode.FireAndForget : MessageMode.RequireAcknowledgment,
                ClientId = Guid.Empty,
                Data = message,
                CorrelationId = Guid.NewGuid(),
                Type = PipeMessageEnvelopeType.Msg
            });

            _workAvailable.Set();
        }

        public async Task<TResponse> SendMessage(Guid clientId, TMessage message,
            MessageMode mode = MessageMode.RequireAcknowledgment,
            CancellationToken? cancellationToken = null)
        {
            var envelope = new PipeMessageEnvelope
                {Type = PipeMessageEnvelopeType.Msg, Mode = MessageMode.FireAndForget, Data = message};
            // Looks the client up among the handler's current connections; an unknown or already
            // disconnected id fails with KeyNotFoundException.
            var connection = _handler?.Connections?.FirstOrDefault(c => c.Guid == clientId);
            if (connection == null)
            {
                throw new KeyNotFoundException($"client `{clientId}` not found");
            }

            return await SendMessage(connection, envelope, mode, cancellationToken);
        }

        /// <summary>
        /// Serializes the envelope as one line of JSON and writes it through the connection's write
        /// queue, which keeps concurrent writes from interleaving.
        /// </summary>
        private async Task SendMessage_FireAndForget(PipeConnection connection, PipeMessageEnvelope envelope,
            CancellationToken? cancellationToken)
        {
            await connection.EnqueueWriteOperation(() =>
            {
                using (var memoryStream = new MemoryStream())
                {
                    using (var streamWriter = new StreamWriter(memoryStream))
                    {
                        using (var jsonTextWriter = new JsonTextWriter(streamWriter))
                        {
                            // The default serializer writes unindented JSON, so the envelope
                            // contains no newline and the appended newline marks its end on the
                            // pipe.
                            JsonSerializer.CreateDefault().Serialize(jsonTextWriter, envelope);
                            // Flushing pushes the buffered text into the memory stream so ToArray
                            // sees the whole envelope.
                            jsonTextWriter.Flush();
                            var json = memoryStream.ToArray();
                            var data = new byte[json.Length + 1];
                            json.CopyTo(data, 0);
                            data[json.Length] = (byte) '\n';
                            connection.Write(data, 0, data.Length);
                        }
                    }
                }
            });
        }

        private async Task<TResponse> SendMessage_RequireAcknowledgment(PipeConnection connection,
            PipeMessageEnvelope envelope, CancellationToken? cancellationToken)
        {
            // A new id for every attempt means a retry never collides with a reply to an earlier
            // attempt.
            envelope.CorrelationId = Guid.NewGuid();
            var taskCompletion = new TaskCompletionSource<PipeMessageEnvelope>();
            // Registered before the write so an Ack that arrives before the write call returns
            // still finds its completion.
            _messageCompletions.AddOrUpdate(envelope.CorrelationId, taskCompletion, (guid, existingTcs) => taskCompletion);
            await connection.EnqueueWriteOperation(() =>
            {
                using (var memoryStream = new MemoryStream())
                {
                    using (var streamWriter = new StreamWriter(memoryStream))
                    {
                        using (var jsonTextWriter = new JsonTextWriter(streamWriter))
                        {
                            JsonSerializer.CreateDefault().Serialize(jsonTextWriter, envelope);
                            jsonTextWriter.Flush();
                            var json = memoryStream.ToArray();
                            var data = new byte[json.Length + 1];
                            json.CopyTo(data, 0);
                            data[json.Length] = (byte) '\n';
                            connection.Write(data, 0, data.Length);
                        }
                    }
                }
            });

            // Waits for the reply or a 60 s delay; cancelling the token ends the delay early, so
            // cancellation also surfaces as TimeoutException.
            if ((await Task.WhenAny(taskCompletion.Task, Task.Delay(60000, cancellationToken ?? CancellationToken.None))) ==
                taskCompletion.Task)
            {
                // An Exc reply faults the completion, so this await rethrows the remote exception
                // to the caller.
                var message = (await taskCompletion.Task).Data;
                // Ack data arrives as parsed JSON, so it is converted to TResponse through a
                // JToken; a null payload becomes default(TResponse).
                return message == null ? default : JToken.FromObject(message).ToObject<TResponse>();
            }
            else
            {
                _logger?.LogWarning($"timed out waiting for acknowledgement for message `{envelope.CorrelationId}`"); 
                throw new TimeoutException();
            }
        }

        /// <summary>
        /// Replies to an acknowledged message with the handler's exception so the sender fails
        /// right away instead of waiting for the timeout.
        /// </summary>
        public async Task Exc(PipeMessage<TMessage> message, Exception e)
        {
            if (message.CorrelationId == Guid.Empty)
            {
                return;
            }

            var connection = _handler?.Connections?.FirstOrDefault(c => c.Guid == message.ClientId);
            if (connection == null)
            {
                throw new KeyNotFoundException($"client `{message.ClientId}` not found");
            }

            // Data carries both the exception and its full type name so the receiver can rebuild
            // the matching exception type.
            var json = JsonConvert.SerializeObject(new PipeMessageEnvelope
            {
                Type = PipeMessageEnvelopeType.Exc,
                Mode = MessageMode.FireAndForget,
                CorrelationId = message.CorrelationId,
                Data = new {E = e, Type = e.GetType().FullName}
            });

            // Builds the same newline-terminated frame as the queued writers by copying the UTF-8
            // JSON and a newline into one buffer.
            var bytes = Encoding.UTF8.GetBytes(json);
            var newline = Encoding.UTF8.GetBytes("\n");
            var offset = 0;
            var packet = new byte[bytes.Length + newline.Length];
            new Span<byte>(bytes).CopyTo(new Span<byte>(packet).Slice(offset, bytes.Length));
            offset += bytes.Length;
            new Span<byte>(newline).CopyTo(new Span<byte>(packet).Slice(offset, newline.Length));
            offset += newline.Length;
            // Written directly with WriteAsync instead of through the connection's write queue.
            await connection.WriteAsync(packet, CancellationToken.None);
        }

        /// <summary>
        /// Sends an Ack carrying the optional response, which the sender converts to its TResponse;
        /// messages without a correlation id expect no reply and are skipped.
        /// </summary>
        public async Task Ack(PipeMessage<TMessage> message, TResponse response = default, CancellationToken? cancellationToken = null)
        {
            if (message.CorrelationId == Guid.Empty)
            {
                return;
            }

            var client = _handler?.Connections?.FirstOrDefault(c => c.Guid == message.ClientId);
            if (client == null)
            {
                throw new KeyNotFoundException($"client `{message.ClientId}` not found");
            }

            await client.EnqueueWriteOperation(() =>
            {
                using var memoryStream = new MemoryStream();
                using var streamWriter = new StreamWriter(memoryStream);
                using var jsonTextWriter = new JsonTextWriter(streamWriter);
                JsonSerializer.CreateDefault().Serialize(jsonTextWriter, new PipeMessageEnvelope
                {
                    Type = PipeMessageEnvelopeType.Ack,
                    Mode = MessageMode.FireAndForget,
                    CorrelationId = message.CorrelationId,
                    Data = response
                });
                jsonTextWriter.Flush();
                var json = memoryStream.ToArray();
                var data = new byte[json.Length + 1];
                json.CopyTo(data, 0);
                data[json.Length] = (byte) '\n';
                client.Write(data, 0, data.Length);
            });
        }

        public Task Close()
        {
            return _handler?.Close() ?? Task.CompletedTask;
        }

        /// <summary>
        /// On any failure while opening, the channel disposes itself before rethrowing, which stops
        /// the queue loop and detaches from the handler, so a failed channel cannot be reopened.
        /// </summary>
        public async Task Open(CancellationToken? cancellationToken = null)
        {
            try
            {
                if (_handler != null)
                {
                    await _handler.Open(cancellationToken ?? CancellationToken.None);
                }
            }
            catch (Exception)
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns a read-only snapshot copy, so callers and the queue loop can enumerate it while
        /// connections change; empty once the handler is cleared.
        /// </summary>
        public IEnumerable<PipeConnection> Peers => _handler?.Connections?.ToList().AsReadOnly() ?? new List<PipeConnection>().AsReadOnly();

        #region dispose

        /// <summary>
        /// The order matters: cancel, then wake the loop so it sees the cancellation, wait for it
        /// to exit, and only then unsubscribe, so no queued send runs after detaching.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // dispose managed state (managed objects).
                    _shutdownCts?.Cancel();
                    _workAvailable.Set();
                    _queueProcessorTask.Wait();
                    if (_handler != null)
                    {
                        _handler.OnMessageReceived -= Handler_OnMessageReceived;
                        _handler.OnPeerConnected -= Handler_OnPeerConnected;
                        _handler.OnPeerDisconnected -= Handler_OnPeerDisconnected;
                    }
                }

                // Clearing the handler makes Broadcast, Close, Open and Is no-ops and Peers empty
                // after disposal.
                _handler = null;

                // Guards against a second call, which would otherwise wait on an already finished
                // loop and unsubscribe from a null handler.
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private INamedPipeChannelHandler _handler;
        private ILogger _logger;
        private bool disposedValue = false;

        /// <summary>
        /// Optional; every log call is null-conditional, so leaving it unset only silences the
        /// warnings and errors.
        /// </summary>
        public ILogger Logger
        {
            get => _logger;
            set => _logger = value;
        }

        #endregion
    }
}
