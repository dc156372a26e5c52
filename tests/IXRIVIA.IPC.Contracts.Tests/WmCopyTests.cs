using System;
using System.Threading.Tasks;
using IXRIVIA.IPC.Contracts.Signage.WmCopy;
using Xunit;

public class WmCopyTests
{
    /// <summary>
    /// A message sent to the receiver's window title arrives as its type, one whose id no type has
    /// arrives as its JSON, and a title that no window has is refused.
    /// </summary>
    [Fact]
    public void MessagesSentToTheReceiverWindowArrive()
    {
        var name = "ixrivia-wmcopy-test-" + Guid.NewGuid().ToString("N");
        var known = new TaskCompletionSource<IWmCopyMessage>();
        var unknown = new TaskCompletionSource<string>();
        var receiver = new WmCopyReceiver(name).Start().Result;
        receiver.OnMessageReceived += message => known.TrySetResult(message);
        receiver.OnUnknownMessageTypeReceived += (id, data) => unknown.TrySetResult(id + " " + data);
        try
        {
            WmCopyTransmitter.SendMessage(name, new SignageTerminateWmCopyMessage { Source = "Test" });
            Assert.True(known.Task.Wait(10000), "no message");
            Assert.Equal("Test", Assert.IsType<SignageTerminateWmCopyMessage>(known.Task.Result).Source);

            WmCopyTransmitter.SendMessage(name, 999, "{\"a\":1}");
            Assert.True(unknown.Task.Wait(10000), "no unknown message");
            Assert.Equal("999 {\"a\":1}", unknown.Task.Result);

            Assert.Throws<ArgumentException>(() => WmCopyTransmitter.SendMessage(name + "-gone", 22, "{}"));
        }
        finally
        {
            receiver.Stop();
        }
    }
}
