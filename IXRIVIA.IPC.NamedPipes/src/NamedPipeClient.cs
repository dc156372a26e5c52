/*
 * Connects to a named pipe server on the local machine and raises each JSON frame it receives as a
 * PipeMessageEnvelope through OnMessageReceived. Open moves the client from Closed to Opening and
 * returns a task that Connect settles: it completes when the pipe is up, and fails when connecting
 * faults, no reconnect delay is available, or the wait is cancelled. When a connect times out, or
 * the message pump ends without Close, Reconnect waits the ReconnectPolicy delay and calls Connect
 * again. Close cancels the shutdown token and shuts the connection down.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;

namespace IXRIVIA.IPC.NamedPipes
{
  public class NamedPipeClient : INamedPipeChannelHandler, ILoggable
  {
    private NamedPipeClientStream _pipeClient;
    private PipeConnection _pipeConnection;
    /// <summary>
    /// Holds the pending result of Open. Whichever path ends the attempt settles it and sets it to
    /// null, so each Open task is settled only once.
    /// </summary>
    private TaskCompletionSource<object> _openComplete;
    private ILogger _logger;
    private readonly ILoggerFactory _loggerFactory;
    public bool AutoAcknowledge { get; set; }
    public IReconnectPolicy ReconnectPolicy { get; set; }

    public string PipeName { get; }

    public ILogger Logger
    {
      get => _logger;
      set => _logger = value;
    }

    public NamedPipeClient(string pipeName, ILoggerFactory loggerFactory = null)
    {
      PipeName = pipeName;
      _loggerFactory = loggerFactory;
      if (loggerFactory != null)
        Logger = loggerFactory.CreateLogger<NamedPipeClient>();
    }

    /// <summary>
    /// Writes each byte as two lowercase hex digits, so { 0x0A, 0xFF } gives "0aff" and an empty
    /// array gives an empty string.
    /// </summary>
    private static string ByteArrayToString(byte[] byteArray)
    {
      StringBuilder hex = new StringBuilder(byteArray.Length * 2);
      foreach (byte b in byteArray)
        hex.AppendFormat("{0:x2}", b);
      return hex.ToString();
    }

    /// <summary>
    /// Reads JSON from only the first Size bytes of the buffer. A null envelope, a parse error, or
    /// an exception thrown by an OnMessageReceived handler is caught and logged as a warning, so
    /// one bad frame does not stop the pump. The raw bytes are not written to the log.
    /// </summary>
    private void PipeConnection_OnFrameReceived(object sender, DataFrame dataFrame)
    {
      try
      {
        var serializer = new JsonSerializer();
        using (var ms = new MemoryStream(dataFrame.Buffer, 0, dataFrame.Size))
          using (var sr = new StreamReader(ms))
            using (var reader = new JsonTextReader(sr))
            {
              var envelope = serializer.Deserialize<PipeMessageEnvelope>(reader);
              if (envelope == null)
                throw new ArgumentException("failed to decode data frame");
              OnMessageReceived?.Invoke(
                _pipeConnection,
                envelope
                );
            }
      }
      catch (Exception ex)
      {         
        _logger?.LogWarning(ex, $"failed to decode message from server; raw bytes: {"<NOT LOGGED IN RELEASE>"}");
      }
    }

    public event EventHandler<PipeMessageEnvelope> OnMessageReceived;
    public event EventHandler<Guid> OnPeerConnected;
    public event EventHandler<Guid> OnPeerDisconnected;
    public event EventHandler<PipeState> OnStateChanged;

    /// <summary>
    /// The channel copies AutoAcknowledge when it is created, so later changes to this property do
    /// not reach channels that already exist.
    /// </summary>
    public NamedPipeChannel<TMessage, TResponse> AsChannel<TMessage, TResponse>()
      where TMessage : class where TResponse : class =>
      new NamedPipeChannel<TMessage, TResponse>(this)
      {
        AutoAcknowledge = AutoAcknowledge,
        Logger = _loggerFactory == null ? Logger : _loggerFactory.CreateLogger<NamedPipeChannel<TMessage, TResponse>>()
      };

    /// <summary>
    /// Yields zero or one connection: the current one, once Connect has created it.
    /// </summary>
    public IEnumerable<PipeConnection> Connections =>
      _pipeConnection == null ? Array.Empty<PipeConnection>() : new[] {_pipeConnection};

    public async Task Trm()
    {
      if (_pipeConnection != null)
        await _pipeConnection.Abort();
    }

    /// <summary>
    /// Throws InvalidOperationException unless the client is Open, Opening or Reconnecting.
    /// Cancelling the token cuts short a pending reconnect delay. The connection gets one second to
    /// shut down and is aborted if that throws. The state stays Closing here and becomes Closed
    /// when the pump ends.
    /// </summary>
    public async Task Close()
    {
      _logger?.LogInformation($"shutting down pipe client {_pipeConnection?.Guid}");
      AssertStateIsOneOf(PipeState.Open, PipeState.Opening, PipeState.Reconnecting);
      ChangeState(PipeState.Closing);
      _shutdownCts.Cancel();
      try
      {
        if (_pipeConnection != null)
          await _pipeConnection.Shutdown(TimeSpan.FromSeconds(1));
      }
      catch (Exception ex)
      {
        _logger?.LogWarning(ex, $"failed to shut down pipe connection; aborting pipe connection {_pipeConnection?.Guid}");
        if (_pipeConnection != null)
          await _pipeConnection.Abort();
      }
    }

    private CancellationTokenSource _shutdownCts = new CancellationTokenSource();

    public PipeState State { get; private set; } = PipeState.Closed;
    /// <summary>
    /// Passed to the blocking connect call as whole milliseconds, so the default of one second
    /// becomes 1000.
    /// </summary>
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Throws TimeoutException when no policy is set. GetReconnectOrFault turns that into a fault,
    /// so without a policy the first timed-out connect fails Open with a TimeoutException.
    /// </summary>
    private TimeSpan NextReconnectDelay => this.DoProtectedWork(() =>
    {
      if (ReconnectPolicy == null)
        throw new TimeoutException();

      return ReconnectPolicy.GetReconnectDelay();
    });

    /// <summary>
    /// Returns at once when GetReconnectOrFault has faulted the client. Otherwise it waits the
    /// delay, which Close can cut short, and then starts Connect without awaiting it. A cancelled
    /// wait fails a still-pending Open.
    /// </summary>
    private async Task Reconnect()
    {
      var delay = this.DoProtectedWork(GetReconnectOrFault);

      if (!delay.HasValue)
        return;

      try
      {
        await Task.Delay(delay.Value, _shutdownCts.Token);
        Connect();
      }
      catch (OperationCanceledException ex)
      {
        _logger?.LogWarning("re-connection attempt did not complete in a timely manner");
        this.DoProtectedWork(() =>
        {
          if (_openComplete != null)
          {
            _openComplete.SetException(ex);
            _openComplete = null;
          }
        });
      }
    }

    /// <summary>
    /// Throws InvalidOperationException unless the state is Opening or Reconnecting. A
    /// TimeoutException from the delay lookup sets the state to Faulted, fails any pending Open and
    /// returns null.
    /// </summary>
    private TimeSpan? GetReconnectOrFault()
    {
      AssertStateIsOneOf(PipeState.Reconnecting, PipeState.Opening);
      try
      {
        return NextReconnectDelay;
      }
      catch (TimeoutException)
      {
        _logger?.LogWarning($"reconnect timeout has been exceeded; faulting channel {_pipeConnection?.Guid.ToString() ?? "UNKNOWN"}");
        ChangeState(PipeState.Faulted);
        if (_openComplete != null)
        {
          _openComplete.SetException(new TimeoutException());
          _openComplete = null;
        }
      }
      return null;
    }

    private void AssertStateIsOneOf(params PipeState[] requiredStates)
    {
      if (!this.DoProtectedWork(() => requiredStates.Any(s => s == State)))
        throw new InvalidOperationException(
          $"the requested operation cannot be performed when the pipe state is `{State}`; the required state must be one of: {string.Join(",", requiredStates.Select(s => s.ToString()))}");
    }

    /// <summary>
    /// Raises OnStateChanged before storing the new state, so a handler that reads State still sees
    /// the old value. Setting the current state again raises nothing.
    /// </summary>
    private void ChangeState(PipeState newState)
    {
      this.DoProtectedWork(() =>
      {
        if (newState != State)
        {
          OnStateChanged?.Invoke(this, newState);
          State = newState;
        }
      });
    }

    private async Task Connect()
    {
      _logger?.LogInformation($"connecting to pipe server `{PipeName}`");

      this.DoProtectedWork(
        () =>
          _pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous));

      if (_pipeClient == null)
        throw new InvalidOperationException("impossible state; _pipeClient is null");

      try
      {
        // Blocks the calling thread for up to ConnectTimeout. Connect contains no await, so the
        // whole method runs synchronously.
        _pipeClient.Connect((int) ConnectTimeout.TotalMilliseconds);
      }
      catch (TimeoutException ex)
      {
        // A timeout before Close retries through Reconnect; after Close it fails a pending Open
        // instead. This stream is disposed in both cases, because every attempt creates a new one.
        if (!_shutdownCts.IsCancellationRequested)
          Reconnect();
        else
          if (_openComplete != null)
          {
            _openComplete.SetException(ex);
            _openComplete = null;
          }

        _pipeClient.Dispose();
        _pipeClient = null;
        return;
      }
      catch (Exception ex)
      {
        _logger?.LogError(ex, "an unhandled exception occurred while connecting to the named pipe server");
        // No caller awaits this task: the client faults and a pending Open fails with the error.
        ChangeState(PipeState.Faulted);
        if (_openComplete != null)
        {
          _openComplete.SetException(ex);
          _openComplete = null;
        }
        throw;
      }

      ReconnectPolicy?.Reset();
      this.DoProtectedWork(
        () =>
        {
          _pipeConnection = new PipeConnection(_pipeClient) {Logger = _loggerFactory == null ? _logger : _loggerFactory.CreateLogger<PipeConnection>()};
          _pipeConnection.OnFrameReceived += PipeConnection_OnFrameReceived;
          // When the pump ends after Close, the client is Closed; for any other reason it moves to
          // Reconnecting.
          _pipeConnection.RunMessagePump()
            .ContinueWith(
              state =>
              {
                if (State == PipeState.Closing)
                {
                  ChangeState(PipeState.Closed);
                  return;
                }
                ChangeState(PipeState.Reconnecting);
                Reconnect();
              }
            ).ConfigureAwait(false);
          ChangeState(PipeState.Open);
          if (_openComplete != null)
          {
            _openComplete.SetResult(null);
            _openComplete = null;
          }
        }
      );
      // The server is the peer: a channel sends what it queued while there was none.
      OnPeerConnected?.Invoke(_pipeConnection, _pipeConnection.Guid);
    }

    /// <summary>
    /// Throws InvalidOperationException unless the client is Closed. The task is read before
    /// Connect runs, because Connect finishes synchronously and may already have cleared
    /// _openComplete.
    /// </summary>
    public Task Open(CancellationToken cancellationToken)
    {
      lock (this)
      {
        _shutdownCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        AssertStateIsOneOf(PipeState.Closed);
        ChangeState(PipeState.Opening);

        if (_openComplete != null)
          throw new InvalidOperationException("cannot open a pipe client when a pending open completion exists");

        _openComplete = new TaskCompletionSource<object>();
      }

      var result = _openComplete.Task;
      Connect();
      return result;
    }
  }
}
