/*
 * Listens on a named pipe for any number of clients, keeps each accepted connection in a
 * dictionary keyed by its Guid, and raises every JSON frame a client sends as a
 * PipeMessageEnvelope through OnMessageReceived. Open starts ListenForClients without awaiting it.
 * That loop creates one server stream instance per wait and hands each accepted connection to
 * HandleClientConnection, which runs its pump until it ends. Close cancels the server token and
 * then waits on a completion source that the loop sets only after it has shut down its
 * connections.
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
  public class NamedPipeServer : INamedPipeChannelHandler, ILoggable
  {
    /// <summary>
    /// Called for each new server instance, and only on Windows NT platforms. A null provider or a
    /// null result creates the instance without PipeSecurity.
    /// </summary>
    private readonly Func<PipeSecurity> _providePipeSecurity;
    private CancellationTokenSource _serverCancellationTokenSource;
    /// <summary>
    /// Created by Open and completed at the end of ListenForClients. Close awaits it, so Close
    /// returns only after the connections have been shut down.
    /// </summary>
    private TaskCompletionSource<object> _shutdownCompletionSource;
    private Task _listenerTask;
    private ILogger _logger;
    private readonly ILoggerFactory _loggerFactory;

    public ILogger Logger
    {
      get => _logger;
      set => _logger = value;
    }
    
    public NamedPipeServer(string pipeName, ILoggerFactory loggerFactory,
      Func<PipeSecurity> providePipeSecurity = null)
    {
      _providePipeSecurity = providePipeSecurity;
      _loggerFactory = loggerFactory;
      PipeName = pipeName;
      if (_loggerFactory != null)
        Logger = _loggerFactory.CreateLogger<NamedPipeServer>();
    }

    private readonly Dictionary<Guid, PipeConnection> _connections = new Dictionary<Guid, PipeConnection>();

    /// <summary>
    /// The listen loop starts this without awaiting it. The frame handler is attached before the
    /// pump runs. After the pump ends, the connection is disposed, detached and reported through
    /// OnPeerDisconnected, and only then removed from the dictionary.
    /// </summary>
    private async Task HandleClientConnection(PipeConnection connection)
    {
      connection.OnFrameReceived += DispatcherHandler;
      await connection.RunMessagePump();

      connection.Dispose();
      connection.OnFrameReceived -= DispatcherHandler;
      OnPeerDisconnected?.Invoke(connection, connection.Guid);
      this.DoProtectedWork(() => _connections.Remove(connection.Guid));

      
      
      // A local function, so each frame is logged against its own connection. A null envelope logs
      // the frame as UTF-8 with line feeds shown as [LF], so "a\nb" appears as "a[LF]b". Failures,
      // including exceptions from handlers, are logged and do not end the pump.
      void DispatcherHandler(object sender, DataFrame dataFrame)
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
                {
                  _logger?.LogWarning($"failed to de-serialize message from client `{connection.Guid}`; content: `{Encoding.UTF8.GetString(dataFrame.Buffer, 0, dataFrame.Size).Replace("\n", "[LF]")}`");
                  throw new ArgumentException($"could not de-serialize pipe message envelope from client {connection.Guid}");
                }
                OnMessageReceived?.Invoke(
                  connection,
                  envelope
                );
              }
        }
        catch (Exception ex)
        {
          _logger?.LogWarning(ex, $"failed to dispatch client message on connection {connection.Guid}");
        }
      }
    }

    public event EventHandler<PipeMessageEnvelope> OnMessageReceived;
    public event EventHandler<Guid> OnPeerConnected;
    public event EventHandler<Guid> OnPeerDisconnected;
    public event EventHandler<PipeState> OnStateChanged;

    public NamedPipeChannel<TMessage, TResponse> AsChannel<TMessage, TResponse>()
      where TMessage : class where TResponse : class =>
      new NamedPipeChannel<TMessage, TResponse>(this)
      {
        Logger = _loggerFactory == null ? Logger : _loggerFactory.CreateLogger<NamedPipeChannel<TMessage, TResponse>>()
      };

    public PipeState State { get; private set; } = PipeState.Closed;

    /// <summary>
    /// Logs and raises OnStateChanged before storing the new state, so handlers that read State see
    /// the old value.
    /// </summary>
    private void ChangeState(PipeState newState)
    {
      if (newState != State)
      {
        _logger?.LogInformation($"NamedPipeServer is transitioning from state `{State}` to `{newState}`");
        OnStateChanged?.Invoke(this, newState);
        State = newState;
      }
    }

    /// <summary>
    /// Each pass creates a new server stream instance, waits for one client, and keeps that
    /// instance as the client's connection, so every client gets its own instance.
    /// </summary>
    private async Task ListenForClients()
    {
      ChangeState(PipeState.Open);
      long iteration = 0;
      // The loop ends when the server token is cancelled; an unexpected error only pauses it
      // briefly.
      while (_serverCancellationTokenSource != null && (!_serverCancellationTokenSource.IsCancellationRequested))
      {
        iteration++;
        try
        {
          var platformSupportsPipeSecurity = (Environment.OSVersion.Platform == PlatformID.Win32NT);
          PipeSecurity security = null;
          if (platformSupportsPipeSecurity)
            security = _providePipeSecurity?.Invoke();
          
          // MaxAllowedServerInstances lets many instances share this pipe name at once: one per
          // connected client, plus the one waiting.
          var pipeServer = security == null ?
            new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
              PipeTransmissionMode.Byte, PipeOptions.Asynchronous) :
            new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
              PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);

          try
          {
            // create a task completion source and register with it a callback for the cancellation token... no way
            // right now to handle the cancellation of a blocked pipe server stream listen method; this will allow
            // us to break the block and return control gracefully to our task shell
            var tcs = new TaskCompletionSource<PipeConnection>();
            // Disposing the registration at the end of the try block removes the callback, so a
            // later cancel does not touch a finished wait.
            using var registration = _serverCancellationTokenSource.Token.Register(() =>
            {
              if (!tcs.Task.IsCompleted)
                tcs.TrySetException(new TaskCanceledException());
            });
            
            var result = pipeServer.BeginWaitForConnection((state) =>
            {
              // Runs on the wait callback; the connection is only created here, and the wait is
              // ended after the await resumes. A wait that Close ended, by disposing the instance,
              // creates none.
              if (tcs.Task.IsCompleted)
                return;
              var newConnection = new PipeConnection(pipeServer, _loggerFactory == null ? _logger : _loggerFactory.CreateLogger<PipeConnection>());
              tcs.TrySetResult(newConnection);
            }, null);

            // Completes with the new connection, or throws TaskCanceledException when the server
            // token is cancelled first.
            var connection = await tcs.Task;

            pipeServer.EndWaitForConnection(result);
              
            // The connection is in the dictionary before its pump starts and before
            // OnPeerConnected is raised.
            this.DoProtectedWork(() => _connections.Add(connection.Guid, connection), _connections);
            HandleClientConnection(connection);
            OnPeerConnected?.Invoke(connection, connection.Guid);
          }
          catch (TaskCanceledException)
          {
            // this means we are shutting down
            pipeServer.Dispose();
            break;
          }
          catch (Exception)
          {
            // an instance that failed to take a client is released before the loop goes on
            if (!pipeServer.IsConnected)
              pipeServer.Dispose();
            throw;
          }
        }
        // unhandled blowups, log the error and pause briefly before listening again
        catch (Exception ex)
        {
          _logger?.LogWarning(ex, $"an unhandled exception occured while listening for clients");
          if (_serverCancellationTokenSource.IsCancellationRequested)
            break;
          try
          {
            // short pause that is cut off by the stop request
            await Task.Delay(250, _serverCancellationTokenSource.Token);
          }
          catch (TaskCanceledException)
          {
          }
        }
      }

      // OnStateChanged reports Closed before the remaining connections are shut down.
      ChangeState(PipeState.Closed);
      _logger?.LogInformation($"shutting down pipe server `{PipeName}`");

      var shutdownWait = TimeSpan.FromSeconds(1);
      // Takes a copy first, because each connection that ends removes itself from the dictionary
      // while this code runs.
      var toShutdown = this.DoProtectedWork(() => _connections.Values.ToList(), _connections);
      try
      {
        if (toShutdown.Count > 0)
        {
          _logger?.LogInformation($"shutting down {toShutdown.Count} active client connection(s)");
          // Every connection gets the same one-second shutdown, and all of them run in parallel.
          await Task.WhenAll(toShutdown.Select(c => c.Shutdown(shutdownWait)));
        }
      }
      catch (Exception ex)
      {
        _logger?.LogWarning(ex, $"failed to shut down active client connections");
      }

      try
      {
        // Where is lazy, so Any, Count and Select each check IsConnected again. Only connections
        // still connected after the shutdown attempt are aborted.
        var needShutdown = toShutdown.Where(c => c.IsConnected);
        if (needShutdown.Any())
        {
          _logger?.LogWarning($"aborting {needShutdown.Count()} stalled client connection(s)");
          await Task.WhenAll(needShutdown.Select(c => c.Abort()));
        }
      }
      catch (Exception) { }

      // Clearing _listenerTask makes IsRunning false, so Open can start the server again. The
      // completion source is then set, which releases Close.
      this.DoProtectedWork(() => _listenerTask = null);
      _shutdownCompletionSource?.SetResult(null);
    }

    /// <summary>
    /// Returns a copied list, so callers can enumerate it while clients connect and disconnect.
    /// </summary>
    public IEnumerable<PipeConnection> Connections => this.DoProtectedWork(() => _connections.Values.ToList(), _connections);
    public string PipeName { get; }

    public Task Trm() => Close();

    public async Task Close()
    {
      if (IsRunning)
      {
        _logger?.LogInformation($"stopping NamedPipeServer `{PipeName}`");
        _serverCancellationTokenSource?.Cancel();
        if (_shutdownCompletionSource != null)
          await _shutdownCompletionSource.Task;
      }
    }

    /// <summary>
    /// Returns a task that has already completed, while the loop runs in the background. Calling
    /// Open again while it runs does nothing. Because the token is linked, either the caller's
    /// token or Close can stop the loop.
    /// </summary>
    public Task Open(CancellationToken cancellationToken) =>
      this.DoProtectedWork(() =>
      {
        _logger?.LogInformation($"starting NamedPipeServer `{PipeName}`");
        if (IsRunning)
          return Task.FromResult<object>(null);
        
        _serverCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _shutdownCompletionSource = new TaskCompletionSource<object>();
        _listenerTask = ListenForClients();
        return Task.FromResult<object>(null);
      });

    public bool IsRunning => this.DoProtectedWork(() => _listenerTask != null);
  }
}
