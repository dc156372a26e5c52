using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using IXRIVIA.IPC.Contracts.Native;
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

    /// <summary>
    /// The receiver reads the bytes that cbData counts: a sender may end its bytes without a zero
    /// (these fill the receiver's copy to a page's end), and text of more than one byte a letter
    /// arrives whole.
    /// </summary>
    [Fact]
    public void MessagesAreReadToTheirLength()
    {
        var name = "ixrivia-wmcopy-test-" + Guid.NewGuid().ToString("N");
        var unknown = new BlockingCollection<string>();
        var receiver = new WmCopyReceiver(name).Start().Result;
        receiver.OnUnknownMessageTypeReceived += (id, data) => unknown.Add(id + " " + data);
        var bytes = Encoding.ASCII.GetBytes("{\"a\":\"" + new string('x', 4064) + "\"}");
        var data = Marshal.AllocHGlobal(bytes.Length);
        var send = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Win32Native.COPYDATASTRUCT)));
        try
        {
            Marshal.Copy(bytes, 0, data, bytes.Length);
            Marshal.StructureToPtr(new Win32Native.COPYDATASTRUCT { dwData = new IntPtr(998), cbData = bytes.Length, lpData = data }, send, false);
            Win32Native.SendMessage(Win32Native.FindWindow(null, name), Win32Native.WM_COPYDATA, IntPtr.Zero, send);
            Assert.True(unknown.TryTake(out var unterminated, 10000), "no unterminated message");
            Assert.Equal("998 " + Encoding.ASCII.GetString(bytes), unterminated);

            WmCopyTransmitter.SendMessage(name, 997, "{\"a\":\"Grüße\"}");
            Assert.True(unknown.TryTake(out var text, 10000), "no message");
            Assert.Equal("997 {\"a\":\"Grüße\"}", text);
        }
        finally
        {
            Marshal.FreeHGlobal(send);
            Marshal.FreeHGlobal(data);
            receiver.Stop();
        }
    }
}
