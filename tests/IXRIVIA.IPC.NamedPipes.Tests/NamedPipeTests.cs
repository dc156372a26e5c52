using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IXRIVIA.IPC.NamedPipes;
using Xunit;

public class NamedPipeTests
{
    public class Request { public string Text { get; set; } }
    public class Response { public string Text { get; set; } }

    private static async Task<(NamedPipeChannel<Request, Response> server, NamedPipeChannel<Request, Response> client, NamedPipeClient pipeClient)> Connect(Action<NamedPipeChannel<Request, Response>> setup)
    {
        var name = "ixrivia-test-" + Guid.NewGuid().ToString("N");
        var server = new NamedPipeServer(name, null).AsChannel<Request, Response>();
        setup(server);
        await server.Open();
        var pipeClient = new NamedPipeClient(name) { ConnectTimeout = TimeSpan.FromSeconds(5) };
        var client = pipeClient.AsChannel<Request, Response>();
        await client.Open().WithTimeout();
        return (server, client, pipeClient);
    }

    [Fact]
    public async Task MessageReachesServerHandlerAndResponseComesBack()
    {
        var (server, client, _) = await Connect(s =>
        {
            s.AutoAcknowledge = false;
            s.OnMessageReceived += (sender, message) => s.Ack(message, new Response { Text = message.Data.Text.ToUpper() });
        });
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
        await Task.Run(async () => { while (!server.Peers.Any()) await Task.Delay(10); }).WithTimeout();
        var peer = server.Peers.Single().Guid;

        await pipeClient.Close();
        Assert.Equal(peer, await disconnected.Task.WithTimeout());
        await Task.Run(async () => { while (server.Peers.Any()) await Task.Delay(10); }).WithTimeout();
        await Assert.ThrowsAsync<System.Collections.Generic.KeyNotFoundException>(() =>
            server.SendMessage(peer, new Request { Text = "gone" }));
        await server.Close();
    }
}

static class TaskTimeout
{
    public static async Task WithTimeout(this Task task)
    {
        if (await Task.WhenAny(task, Task.Delay(10000)) != task) throw new TimeoutException();
        await task;
    }

    public static async Task<T> WithTimeout<T>(this Task<T> task)
    {
        await ((Task)task).WithTimeout();
        return task.Result;
    }
}
