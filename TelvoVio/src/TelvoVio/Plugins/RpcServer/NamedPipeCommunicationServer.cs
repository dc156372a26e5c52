/*
 * Keeps a pool of InternalPipeServer instances on one pipe name, so one instance is always
 * listening while others serve connected clients. Start opens the first instance. Each time an
 * instance reports a connection, the handler opens a new listening instance; when one reports a
 * disconnect, it is unhooked, stopped and removed from _servers. Instance ids double as client
 * ids, so SendMessage routes by looking up the instance. Instance events arrive on pipe callback
 * threads and, like outgoing sends, are posted to the SynchronizationContext captured at
 * construction.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Pipes;
using System.Threading;

namespace TelvoVio.Plugins.RpcServer
{
    public class NamedPipeCommunicationServer : ICommunicationServer
    {
        private readonly string _pipeName;
        private readonly SynchronizationContext _synchronizationContext;
        /// <summary>
        /// Keyed by InternalPipeServer.Id; holds every instance, listening or connected, until it
        /// disconnects or Stop clears it.
        /// </summary>
        private readonly IDictionary<string, ICommunicationServer> _servers;
        private readonly ILogger _logger;
        /// <summary>
        /// Passed to each instance as the maximum number of concurrent instances allowed for this
        /// pipe name.
        /// </summary>
        private const int MaxNumberOfServerInstances = 10;

        public NamedPipeCommunicationServer(
            string serverId,
            ILoggerFactory loggerFactory = null)
        {
            _pipeName = serverId;
            // Captured once here, so events and sends go to the context current on the
            // constructing thread; with none, AsyncOperationManager supplies a default context
            // that posts to the thread pool.
            _synchronizationContext = AsyncOperationManager.SynchronizationContext;
            _servers = new ConcurrentDictionary<string, ICommunicationServer>();
            if (loggerFactory != null)
                _logger = loggerFactory.CreateLogger<NamedPipeCommunicationServer>();
        }

        /// <summary>
        /// Raised when message is received.
        /// </summary>
        public event EventHandler<MessageReceivedEventArgs> MessageReceivedEvent;

        /// <summary>
        /// Raised when a new client connects.
        /// </summary>
        public event EventHandler<ClientConnectedEventArgs> ClientConnectedEvent;

        /// <summary>
        /// Raised when a client disconnects.
        /// </summary>
        public event EventHandler<ClientDisconnectedEventArgs> ClientDisconnectedEvent;


        public string ServerId => _pipeName;


        /// <inheritdoc />
        public void Start()
        {
            StartNamedPipeServer();
        }

        /// <inheritdoc />
        public void Stop()
        {
            // Each instance is unhooked before it is stopped, so nothing raised while stopping
            // reaches the handlers; exceptions are swallowed so the remaining instances are still
            // stopped.
            foreach (var server in _servers.Values)
            {
                try
                {
                    UnregisterFromServerEvents(server);
                    server.Stop();
                }
                catch (Exception)
                {
                }
            }
            _servers.Clear();
        }

        /// <summary>
        /// Invoked once per new instance; a null delegate or a null result creates the pipe without
        /// an ACL.
        /// </summary>
        public Func<PipeSecurity> CreatePipeSecurity { get; set; } = null;

        /// <inheritdoc />
        public void SendMessage(string clientId, string message)
        {
            // The lookup runs later on the captured context, so a client that disconnected in
            // between is skipped without error.
            _synchronizationContext.Post(e =>
            {
                if (_servers.ContainsKey(clientId))
                {
                    _servers[clientId].SendMessage(clientId, message);
                }
            }, null);
        }


        private void StartNamedPipeServer()
        {
            var server = new InternalPipeServer(
                _pipeName,
                MaxNumberOfServerInstances,
                CreatePipeSecurity?.Invoke());
            // Registered and subscribed before Start, so a connection arriving at once finds the
            // instance in the map with its handlers attached.
            _servers[server.Id] = server;

            server.ClientConnectedEvent += ClientConnectedHandler;
            server.ClientDisconnectedEvent += ClientDisconnectedHandler;
            server.MessageReceivedEvent += MessageReceivedHandler;
            server.Start();
        }

        private void StopNamedPipeServer(string id)
        {
            // Handlers are removed first, so whatever Stop triggers is not forwarded.
            UnregisterFromServerEvents(_servers[id]);
            _servers[id].Stop();
            _servers.Remove(id);
        }

        private void UnregisterFromServerEvents(ICommunicationServer server)
        {
            server.ClientConnectedEvent -= ClientConnectedHandler;
            server.ClientDisconnectedEvent -= ClientDisconnectedHandler;
            server.MessageReceivedEvent -= MessageReceivedHandler;
        }

        private void OnMessageReceived(MessageReceivedEventArgs eventArgs)
        {
            // The args travel as Post's state and are cast back inside, so subscribers run on the
            // captured context, not the pipe thread.
            _synchronizationContext.Post(e => MessageReceivedEvent?.Invoke(this, (MessageReceivedEventArgs)e), eventArgs);
        }

        private void OnClientConnected(ClientConnectedEventArgs eventArgs)
        {
            _synchronizationContext.Post(e => ClientConnectedEvent?.Invoke(this, (ClientConnectedEventArgs)e), eventArgs);
        }

        private void OnClientDisconnected(ClientDisconnectedEventArgs eventArgs)
        {
            _synchronizationContext.Post(e => ClientDisconnectedEvent?.Invoke(this, (ClientDisconnectedEventArgs)e), eventArgs);
        }

        private void ClientConnectedHandler(object sender, ClientConnectedEventArgs eventArgs)
        {
            OnClientConnected(eventArgs);
            // A fresh instance on each connection is what lets further clients connect; the
            // connected instance keeps serving its client.
            StartNamedPipeServer();
        }

        private void ClientDisconnectedHandler(object sender, ClientDisconnectedEventArgs eventArgs)
        {
            OnClientDisconnected(eventArgs);
            // ClientId is the instance id, so it is also the key of the instance to remove.
            StopNamedPipeServer(eventArgs.ClientId);
        }

        private void MessageReceivedHandler(object sender, MessageReceivedEventArgs eventArgs)
        {
            OnMessageReceived(eventArgs);
        }
    }
}
