/*
 * Exercises the named-pipe layer through NamedPipeServer and NamedPipeClient channels. It covers
 * request and response round trips, handler exceptions answered as Exc envelopes, and peer
 * connects and disconnects. It also covers messages queued before a peer exists, redelivery of
 * unacknowledged messages, reopening, connect failures, the low-level PipeConnection and
 * ArrayPoolAutoPointer. Each test uses a fresh GUID-based pipe name so tests never meet each
 * other's pipes, and every wait goes through TaskTimeout.WithTimeout, which turns a hang into a
 * TimeoutException after 10 seconds.
 */
using System;
using System.Buffers;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IXRIVIA.IPC.NamedPipes;
using Newtonsoft.Json;
using Xunit;

public class NamedPipeTests
{
    public class Request { public string Text { get; set; } }
    public class Response { public string Text { get; set; } }

    /// <summary>
    /// Opens a server channel and a client channel on a new pipe. setup and clientSetup run before
    /// the matching Open, so handlers and queued messages are in place before any peer connects.
    /// The raw NamedPipeClient is returned too, for tests that read its State or close it directly.
    /// </summary>
    private static async Task<(NamedPipeChannel<Request, Response> server, NamedPipeChannel<Request, Response> client, NamedPipeClient pipeClient)> Connect(Action<NamedPipeChannel<Request, Response>> setup, Action<NamedPipeChannel<Request, Response>> clientSetup = null)
    {
        var name = "ixrivia-test-" + Guid.NewGuid().ToString("N");
        var server = new NamedPipeServer(name, null).AsChannel<Request, Response>();
        setup(server);
        await server.Open();
        var pipeClient = new NamedPipeClient(name) { ConnectTimeout = TimeSpan.FromSeconds(5) };
        var client = pipeClient.AsChannel<Request, Response>();
        clientSetup?.Invoke(client);
        await client.Open().WithTimeout();
        return (server, client, pipeClient);
    }

    [Fact]
    public async Task MessageReachesServerHandlerAndResponseComesBack()
    {
        var (server, client, _) = await Connect(s =>
        {
            s.AutoAcknowledge = false;
            // The reply is the uppercased request text, which shows the answer came from this
            // handler.
            s.OnMessageReceived += (sender, message) => s.Ack(message, new Response { Text = message.Data.Text.ToUpper() });
        });
        // The client's only peer is the server.
        var response = await client.SendMessage(client.Peers.First().Guid, new Request { Text = "ping" }).WithTimeout();
        Assert.Equal("PING", response.Text);
        await client.Close();
        await server.Close();
    }

    [Fact]
    public async Task HandlerExceptionIsAnsweredWithExc()
    {
        var (server, client, _) = await Connect(s =>
        {
            s.AutoAcknowledge = false;
            // The exception leaves the handler instead of an Ack; the client is expected to
            // rethrow the same exception type with the same message.
            s.OnMessageReceived += (sender, message) => throw new InvalidOperationException("refused: " + message.Data.Text);
        });
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            client.SendMessage(client.Peers.First().Guid, new Request { Text = "x" }).WithTimeout());
        Assert.Equal("refused: x", error.Message);
        await client.Close();
        await server.Close();
    }

    [Fact]
    public async Task DisconnectingPeerIsReportedAndRemoved()
    {
        var disconnected = new TaskCompletionSource<Guid>();
        NamedPipeChannel<Request, Response> serverChannel = null;
        var (server, client, pipeClient) = await Connect(s =>
        {
            serverChannel = s;
            s.OnPeerDisconnected += (sender, id) => disconnected.TrySetResult(id);
        });
        // Polls every 10 ms, bounded by WithTimeout, until the server has registered the peer.
        await Task.Run(async () => { while (!server.Peers.Any()) await Task.Delay(10); }).WithTimeout();
        var peer = server.Peers.Single().Guid;

        // Closing the raw client, not the channel, must raise OnPeerDisconnected with that peer's
        // Guid and remove the peer, after which a send to it fails with KeyNotFoundException.
        await pipeClient.Close();
        Assert.Equal(peer, await disconnected.Task.WithTimeout());
        await Task.Run(async () => { while (server.Peers.Any()) await Task.Delay(10); }).WithTimeout();
        await Assert.ThrowsAsync<System.Collections.Generic.KeyNotFoundException>(() =>
            server.SendMessage(peer, new Request { Text = "gone" }));
        await server.Close();
    }

    [Fact]
    public async Task PlainResponseComesBack()
    {
        var name = "ixrivia-test-" + Guid.NewGuid().ToString("N");
        // With string as the response type, the reply travels as a plain value, not an object.
        var server = new NamedPipeServer(name, null).AsChannel<Request, string>();
        server.AutoAcknowledge = false;
        server.OnMessageReceived += (sender, message) => server.Ack(message, message.Data.Text + "-pong");
        await server.Open();
        var client = new NamedPipeClient(name) { ConnectTimeout = TimeSpan.FromSeconds(5) }.AsChannel<Request, string>();
        await client.Open().WithTimeout();
        Assert.Equal("ping-pong", await client.SendMessage(client.Peers.First().Guid, new Request { Text = "ping" }).WithTimeout());
        await client.Close();
        await server.Close();
    }

    [Fact]
    public async Task ExcWithoutExceptionDataFailsTheSender()
    {
        var name = "ixrivia-test-" + Guid.NewGuid().ToString("N");
        // A raw NamedPipeServerStream plays the peer, so the test reads and writes envelopes by
        // hand.
        using var peer = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var accepted = peer.WaitForConnectionAsync();
        var client = new NamedPipeClient(name) { ConnectTimeout = TimeSpan.FromSeconds(5) }.AsChannel<Request, Response>();
        await client.Open().WithTimeout();
        await accepted.WithTimeout();
        var sent = client.SendMessage(client.Peers.First().Guid, new Request { Text = "x" });
        // Envelopes travel as one JSON line each, and the request's CorrelationId ties the reply
        // to the pending send.
        var request = JsonConvert.DeserializeObject<PipeMessageEnvelope>(await new StreamReader(peer).ReadLineAsync());
        // The Exc reply's Data carries only the exception type name; the sender is expected to
        // fail with ArgumentException rather than InvalidOperationException.
        var reply = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new PipeMessageEnvelope
            { Type = PipeMessageEnvelopeType.Exc, CorrelationId = request.CorrelationId, Data = new { Type = typeof(InvalidOperationException).FullName } }) + "\n");
        await peer.WriteAsync(reply, 0, reply.Length);
        await Assert.ThrowsAsync<ArgumentException>(() => sent.WithTimeout());
    }

    [Fact]
    public async Task MessageQueuedBeforeAnyPeerIsSentWhenOneConnects()
    {
        var received = new TaskCompletionSource<string>();
        var receivedByServer = new TaskCompletionSource<string>();
        var (server, client, _) = await Connect(
            s =>
            {
                s.OnMessageReceived += (sender, message) => receivedByServer.TrySetResult(message.Data.Text);
                // Enqueued with a null peer before Open, the message waits until a peer connects.
                // Each side queues one message, and both must arrive.
                s.EnqueueMessage(null, new Request { Text = "early" });
            },
            c =>
            {
                c.OnMessageReceived += (sender, message) => received.TrySetResult(message.Data.Text);
                c.EnqueueMessage(null, new Request { Text = "before open" });
            });
        Assert.Equal("early", await received.Task.WithTimeout());
        Assert.Equal("before open", await receivedByServer.Task.WithTimeout());
        await client.Close();
        await server.Close();
    }

    [Fact]
    public async Task QueuedMessageLeftUnacknowledgedIsSentAgain()
    {
        var deliveries = 0;
        var first = new TaskCompletionSource<bool>();
        var second = new TaskCompletionSource<bool>();
        NamedPipeChannel<Request, Response> client = null;
        // The assignment captures the client channel so the handler can Ack through it.
        var (server, _, _) = await Connect(s => { }, c => (client = c).OnMessageReceived += (sender, message) =>
        {
            // The handler ignores other texts and leaves the first delivery of a without an Ack;
            // only the second delivery is acknowledged.
            if (message.Data.Text != "a") return;
            if (Interlocked.Increment(ref deliveries) == 1) { first.TrySetResult(true); return; }
            client.Ack(message);
            second.TrySetResult(true);
        });
        server.EnqueueMessage(Guid.Empty, new Request { Text = "a" });
        await first.Task.WithTimeout();
        await Task.Delay(1500); // the first delivery goes unacknowledged past its 500 ms
        // The handler ignores b; the test then waits for a second delivery of a.
        server.EnqueueMessage(null, new Request { Text = "b" });
        await second.Task.WithTimeout();
        await client.Close();
        await server.Close();
    }

    [Fact]
    public async Task ClosedClientCanBeOpenedAgain()
    {
        var (server, client, pipeClient) = await Connect(s => { });
        await client.Close();
        // The test waits until State reads Closed before calling Open again on the same channel.
        await Task.Run(async () => { while (pipeClient.State != PipeState.Closed) await Task.Delay(10); }).WithTimeout();
        await client.Open().WithTimeout();
        Assert.Equal(PipeState.Open, pipeClient.State);
        await client.Close();
        await server.Close();
    }

    [Fact]
    public async Task OpenFailsWithTheConnectError()
    {
        // With a 300-character pipe name, Open is expected to fail with an error other than
        // TimeoutException and to leave the client Faulted.
        var pipeClient = new NamedPipeClient(new string('x', 300));
        var error = await Record.ExceptionAsync(() => pipeClient.Open(CancellationToken.None).WithTimeout());
        Assert.NotNull(error);
        Assert.IsNotType<TimeoutException>(error);
        Assert.Equal(PipeState.Faulted, pipeClient.State);
    }

    [Fact]
    public async Task ClosedServerTakesNoClient()
    {
        var name = "ixrivia-test-" + Guid.NewGuid().ToString("N");
        var server = new NamedPipeServer(name, null);
        await server.Open(CancellationToken.None);
        await server.Close();
        var pipeClient = new NamedPipeClient(name);
        // With the server closed, nothing accepts the connection, and Open is expected to end in
        // TimeoutException with the client Faulted.
        await Assert.ThrowsAsync<TimeoutException>(() => pipeClient.Open(CancellationToken.None).WithTimeout());
        Assert.Equal(PipeState.Faulted, pipeClient.State);
    }

    [Fact]
    public async Task ServerServesOtherPeersAfterOneFailsOrLeaves()
    {
        var connected = 0;
        // The handler throws for the first connecting peer only; the server must still accept a
        // second client while the first connection stays usable.
        var (server, client, pipeClient) = await Connect(s => s.OnPeerConnected += (sender, id) =>
        {
            if (Interlocked.Increment(ref connected) == 1) throw new InvalidOperationException("first peer refused");
        });
        var second = new NamedPipeClient(pipeClient.PipeName) { ConnectTimeout = TimeSpan.FromSeconds(5) }.AsChannel<Request, Response>();
        await second.Open().WithTimeout();
        // A count of 2 shows that both clients were registered despite the handler's exception.
        await Task.Run(async () => { while (server.Peers.Count() < 2) await Task.Delay(10); }).WithTimeout();
        Assert.True(client.Peers.Single().IsConnected);
        await second.Close();
        await Task.Delay(1000); // the server has handled the leaving peer's terminate message
        // After the second client leaves, exactly one peer remains, and both the server and the
        // first client are still Open.
        Assert.Single(server.Peers);
        Assert.True(server.Is(PipeState.Open));
        Assert.Equal(PipeState.Open, pipeClient.State);
        await client.Close();
        await server.Close();
    }

    [Fact]
    public async Task PumpAndShutdownEndAfterThePeerLeft()
    {
        var name = "ixrivia-test-" + Guid.NewGuid().ToString("N");
        // Both ends are raw streams, so PipeConnection is tested without any channel around it.
        var peer = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var accepted = peer.WaitForConnectionAsync();
        var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        pipe.Connect(5000);
        await accepted.WithTimeout();
        var connection = new PipeConnection(pipe);
        var pump = connection.RunMessagePump();
        // Disposing the other end must end the message pump. Shutdown must then complete within
        // its one-second allowance, and the connection must report itself as not connected.
        peer.Dispose();
        await pump.WithTimeout();
        await connection.Shutdown(TimeSpan.FromSeconds(1)).WithTimeout();
        Assert.False(connection.IsConnected);
    }

    [Fact]
    public void BufferTakenAsArrayStaysOutOfThePool()
    {
        // A private pool, so no other code rents from it or returns to it.
        var pool = ArrayPool<byte>.Create();
        // TakeArray runs on another thread and is never inlined, so the ArrayPoolAutoPointer it
        // creates is unreachable once it returns. The collection and WaitForPendingFinalizers give
        // any finalizer a chance to run before the pool is asked again.
        var array = Task.Run(() => TakeArray(pool)).Result;
        GC.Collect();
        GC.WaitForPendingFinalizers();
        // The array taken out as byte[] must not be handed out again by the pool.
        Assert.NotSame(array, pool.Rent(16));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static byte[] TakeArray(ArrayPool<byte> pool) => new ArrayPoolAutoPointer<byte>(pool, 16);
}

static class TaskTimeout
{
    /// <summary>
    /// Races the task against a 10 second delay and throws TimeoutException if the delay wins;
    /// otherwise awaiting the task rethrows the task's own exception.
    /// </summary>
    public static async Task WithTimeout(this Task task)
    {
        if (await Task.WhenAny(task, Task.Delay(10000)) != task) throw new TimeoutException();
        await task;
    }

    public static async Task<T> WithTimeout<T>(this Task<T> task)
    {
        // After the non-generic wait the task has completed successfully, so Result returns
        // without blocking.
        await ((Task)task).WithTimeout();
        return task.Result;
    }
}
