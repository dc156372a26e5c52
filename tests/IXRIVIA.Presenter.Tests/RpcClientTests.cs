/*
 * Tests how PipeClient ends its connection and how RpcRequest passes on a failed send. Connect
 * builds a connected pair of pipe streams, writes the client's private pipe and connected fields
 * through reflection, then starts its read loop, so the client reads from a server end that the
 * test holds. Two tests drop that server end or stop the client during a read and wait for the
 * disconnect event. The third gives RpcRequest a client whose every send fails.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using IXRIVIA.Core.RpcClient;
using Xunit;

namespace IXRIVIA.Presenter.Tests
{
  /// <summary>The RAS service's RPC client: its pipe's end and its requests.</summary>
  public class RpcClientTests
  {
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Start's steps on a pipe of the test's own, but for the message read mode: here the pipes carry bytes only
    /// (Mono has no message mode), which the client's reads take all the same.
    /// </summary>
    private static NamedPipeServerStream Connect(PipeClient client, ManualResetEventSlim disconnected)
    {
      var name = "ixrpc-test-" + Guid.NewGuid().ToString("N");
      var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
      var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
      // The accept is started before the client connects, so both ends can meet without a second
      // thread.
      var accepted = server.WaitForConnectionAsync();
      pipe.Connect(5000);
      accepted.Wait(Timeout);
      // Subscribed before the read loop starts, so a disconnect seen by the first read still sets
      // the event.
      client.ServerDisconnectedEvent += (s, e) => disconnected.Set();
      const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
      // These fields make the client treat the test's pipe as its open connection, as its own
      // Start would.
      typeof(PipeClient).GetField("_pipeClient", flags).SetValue(client, pipe);
      typeof(PipeClient).GetField("_Connected", flags).SetValue(client, true);
      typeof(PipeClient).GetMethod("BeginRead", flags).Invoke(client, null);
      return server;
    }

    [Fact]
    public void StopAfterTheServerLeftDoesNotThrow()
    {
      var client = new PipeClient("unused");
      var disconnected = new ManualResetEventSlim();
      // Disposing the server end at once makes the client's pending read end and raise the
      // disconnect.
      Connect(client, disconnected).Dispose();

      Assert.True(disconnected.Wait(Timeout));
      Assert.False(client.Connected);
      client.Stop();
    }

    [Fact]
    public void StopDuringAPendingReadEndsInADisconnect()
    {
      var client = new PipeClient("unused");
      var disconnected = new ManualResetEventSlim();
      using (Connect(client, disconnected))
      {
        // draining may be unsupported (Mono); the pipe is closed either way
        Record.Exception(() => client.Stop());

        Assert.True(disconnected.Wait(Timeout));
        Assert.False(client.Connected);
      }
    }

    private class BrokenPipeClient : ICommunicationClient
    {
      public event EventHandler<EventArgs> ServerDisconnectedEvent { add { } remove { } }
      public event EventHandler<MessageReceivedEventArgs> MessageReceivedEvent { add { } remove { } }
      public bool Connected => true;
      public void Start() { }
      public void Stop() { }
      /// <summary>
      /// Returns an already faulted task carrying an IOException.
      /// </summary>
      public Task<TaskResult> SendMessage(string message) => Task.FromException<TaskResult>(new IOException("Pipe is broken."));
    }

    [Fact]
    public void AFailedWriteReachesTheWaitingCaller()
    {
      var request = new RpcRequest<InvokeMethodRpcMessage, InvokeMethodRpcResponse>(new BrokenPipeClient(), new InvokeMethodRpcMessage { MethodName = "GetVersion" });

      // The send's IOException reaches the caller of WaitForResponse unchanged instead of a
      // timeout.
      var error = Assert.Throws<IOException>(() => request.WaitForResponse(2000));
      Assert.Equal("Pipe is broken.", error.Message);
    }
  }
}
