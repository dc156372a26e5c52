/*
 * Runs a TCP relay. Start opens a listener and launches an accept loop, which starts one
 * connection task per accepted client. Each connection dials the remote endpoint and runs two
 * pumps that copy bytes in opposite directions until both ends finish. All tasks share one
 * cancellation token, and cancelling it closes every socket. The accept loop and Stop share the
 * list of live connection tasks under a lock. Stop does nothing harmful if Start was never called,
 * but it only has work to wait on after Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using IXRIVIA.Helpers;

namespace IXRIVIA.NetProxy
{
    /// <summary>
    /// Accepts TCP connections on a local address and port and forwards each, both ways, to a remote
    /// host and port.
    /// </summary>
    internal class TcpProxy
    {
        private readonly ILogger _logger = LogManager.Factory.CreateLogger<TcpProxy>();
        /// <summary>
        /// Connection tasks that are still running. Access is guarded by locking the list itself,
        /// because the accept loop adds to it while Stop may be copying it.
        /// </summary>
        private readonly List<Task> _connections = new List<Task>();
        private CancellationTokenSource _shutdownCts;
        private TcpListener _listener;
        private Task _acceptTask;

        public void Start(string remoteHost, ushort remotePort, ushort localPort, string localBindHost)
        {
            _shutdownCts = new CancellationTokenSource();
            // IPAddress.Parse accepts only a numeric address, so localBindHost cannot be a host
            // name; a bad value throws before anything has started.
            _listener = new TcpListener(IPAddress.Parse(localBindHost), localPort);
            // the remote end may listen on the same port on a more specific address
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            _logger.LogInformation($"TCP proxy listening on {localBindHost}:{localPort}, forwarding to {remoteHost}:{remotePort}");
            // The loop is not awaited here; it runs on its own and Stop awaits the stored task.
            _acceptTask = AcceptLoop(remoteHost, remotePort, _shutdownCts.Token);
        }

        public async Task Stop()
        {
            _logger.LogInformation("stopping TCP proxy");
            // Cancelling first matters. When the listener is then stopped, the accept loop's
            // exception filter sees the cancellation and returns instead of logging and looping.
            // Cancelling also fires each connection's registered callback, which closes its
            // sockets.
            _shutdownCts?.Cancel();
            _listener?.Stop();

            // The accept loop is awaited before the snapshot is taken, so no connection can be
            // added after the list has been copied.
            if (_acceptTask != null)
                await _acceptTask;

            Task[] connections;
            lock (_connections)
                connections = _connections.ToArray();
            await Task.WhenAll(connections);
        }

        private async Task AcceptLoop(string remoteHost, ushort remotePort, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    // Stopping the listener makes this call throw, and that is how the loop wakes
                    // up on shutdown.
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning($"TCP proxy failed to accept a connection; [{ex.GetType().Name}]: {ex.Message}");
                    continue;
                }

                var connection = HandleConnection(client, remoteHost, remotePort, ct);
                lock (_connections)
                {
                    // Finished connections are pruned on each accept, so the list holds only live
                    // tasks plus the new one.
                    _connections.RemoveAll(t => t.IsCompleted);
                    _connections.Add(connection);
                }
            }
        }

        private async Task HandleConnection(TcpClient client, string remoteHost, ushort remotePort, CancellationToken ct)
        {
            // Read up front because the endpoint is still used in log messages after the sockets
            // are closed.
            var endpoint = client.Client.RemoteEndPoint;
            using (client)
            using (var remote = new TcpClient())
            {
                try
                {
                    // A failed connect falls to the catch below, where both clients are disposed
                    // and the accepted client is dropped.
                    await remote.ConnectAsync(remoteHost, remotePort);
                    _logger.LogDebug($"TCP proxy connected {endpoint} to {remoteHost}:{remotePort}");

                    // On shutdown this callback closes both sockets, which makes pending reads
                    // fail and ends the pumps. Disposing the registration when the pumps finish
                    // stops it from firing later on clients that are already disposed. If the
                    // token is already cancelled, the callback runs at once.
                    using (ct.Register(() => { client.Close(); remote.Close(); }))
                    {
                        var forward = Pump(client.GetStream(), remote.GetStream(), Direction.Forward, remote);
                        var responding = Pump(remote.GetStream(), client.GetStream(), Direction.Responding, client);
                        // Both directions are awaited, so a connection that is half closed in one
                        // direction keeps relaying in the other.
                        await Task.WhenAll(forward, responding);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug($"TCP proxy connection from {endpoint} ended; [{ex.GetType().Name}]: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Example: the client sends a request and shuts down its sending side. The forward pump
        /// reads 0 and shuts down sending on the remote socket. The remote sees end of stream,
        /// replies and closes, and the responding pump then reads 0 and shuts down sending toward
        /// the client.
        /// </summary>
        private async Task Pump(NetworkStream from, NetworkStream to, Direction direction, TcpClient target)
        {
            var buffer = new byte[16 * 1024];
            try
            {
                int read;
                // ReadAsync returns 0 when the source has shut down its sending side, which ends
                // the loop normally. Each chunk is written before the next read, so a slow
                // receiver also slows the reader.
                while ((read = await from.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await to.WriteAsync(buffer, 0, read);
                }
            }
            catch (Exception ex)
            {
                // An exception here is how a direction ends when its sockets are closed on
                // shutdown or the connection breaks, so it is logged at trace level only.
                _logger.LogTrace($"TCP proxy {direction} stream ended; [{ex.GetType().Name}]: {ex.Message}");
            }
            finally
            {
                // pass the end of this direction on, so the other side sees it
                try { target.Client.Shutdown(SocketShutdown.Send); } catch (Exception) { }
            }
        }
    }
}
