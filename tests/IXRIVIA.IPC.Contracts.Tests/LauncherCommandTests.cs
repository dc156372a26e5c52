/*
 * Checks that launcher commands survive marshalling into LauncherIpcMessage envelopes and back,
 * both across a real named pipe and through the marshallers directly. It also pins down the
 * defaults for missing or unparsable arguments, culture-independent numbers and the error when
 * sending without a peer. Marshallers are looked up in LauncherCommandCache by the envelope's
 * Command value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using IXRIVIA.IPC.Contracts.Launcher;
using IXRIVIA.IPC.Contracts.Launcher.Commands;
using IXRIVIA.IPC.NamedPipes;
using Newtonsoft.Json;
using Xunit;

public class LauncherCommandTests
{
    /// <summary>
    /// One instance per command type, each property set to a non-default value, so a dropped or
    /// misread argument shows up in the comparison.
    /// </summary>
    public static IEnumerable<object[]> Commands => new[]
    {
        new object[] { new KeepAliveCommand { Source = KeepAliveSource.WebApp, ProcessId = 42, SessionId = 1, DeferTimeout = 5000 } },
        new object[] { new LaunchCommand { Intent = LaunchIntent.SupervisedLaunch, Version = new Version(3, 2, 1, 0) } },
        new object[] { new TerminateCommand { Intent = TerminateIntent.Both, Source = "uninstaller" } },
        new object[] { new ToggleSplashScreenCommand { ProcessId = 7, SessionId = 2, Hide = true } },
        new object[] { new ConfigureBlankScreenWatchdogCommand { Enabled = true, MinimumVariance = 0.25, ConsecutiveMeasurements = 3, CaptureWindow = true } },
    };

    [Theory]
    [MemberData(nameof(Commands))]
    public async Task CommandSentOverPipeArrivesAsTheSameCommand(ILauncherCommand command)
    {
        var name = "ixrivia-launcher-test-" + Guid.NewGuid().ToString("N");
        var received = new TaskCompletionSource<ILauncherCommand>();
        // AutoAcknowledge is off, so the handler acknowledges the message itself after rebuilding
        // the command from the envelope; TrySetResult tolerates a repeated delivery.
        var server = new NamedPipeServer(name, null).AsChannel<LauncherIpcMessage, LauncherIpcResponse>();
        server.AutoAcknowledge = false;
        server.OnMessageReceived += (sender, message) =>
        {
            received.TrySetResult(LauncherCommandCache.Instance.Marshallers[message.Data.Command].MarshalFromEnvelope(message.Data));
            server.Ack(message, new LauncherIpcResponse());
        };
        await server.Open();
        var client = new NamedPipeClient(name) { ConnectTimeout = TimeSpan.FromSeconds(5) }.AsChannel<LauncherIpcMessage, LauncherIpcResponse>();
        await client.Open();

        // Sent without a peer id; the send must complete within 10 seconds with a non-null
        // response.
        var send = client.SendMessage(command);
        Assert.Same(send, await Task.WhenAny(send, Task.Delay(10000)));
        Assert.NotNull(await send);
        var arrived = await received.Task;
        Assert.IsType(command.GetType(), arrived);
        // Comparing the JSON checks every property value without relying on Equals of the command
        // types.
        Assert.Equal(JsonConvert.SerializeObject(command), JsonConvert.SerializeObject(arrived));

        await client.Close();
        await server.Close();
    }

    [Fact]
    public void MissingArgumentsTakeTheirDefaults()
    {
        var empty = new Dictionary<string, string>();
        // An unknown enum name falls back to Unknown, an unparsable ProcessId to -1, and an absent
        // DeferTimeout to 30000.
        var keepAlive = (KeepAliveCommand)LauncherCommandCache.Instance.Marshallers[LauncherIpcCommand.KeepAlive]
            .MarshalFromEnvelope(new LauncherIpcMessage { Command = LauncherIpcCommand.KeepAlive, Arguments = new Dictionary<string, string> { { "Source", "NoSuchSource" }, { "ProcessId", "x" } } });
        Assert.Equal(KeepAliveSource.Unknown, keepAlive.Source);
        Assert.Equal(-1, keepAlive.ProcessId);
        Assert.Equal(30000, keepAlive.DeferTimeout);

        var launch = (LaunchCommand)LauncherCommandCache.Instance.Marshallers[LauncherIpcCommand.Launch]
            .MarshalFromEnvelope(new LauncherIpcMessage { Command = LauncherIpcCommand.Launch, Arguments = empty });
        Assert.Null(launch.Intent);
        Assert.Null(launch.Version);
        // A marshaller given a command of another type rejects it with ArgumentException.
        Assert.Throws<ArgumentException>(() => LauncherCommandCache.Instance.Marshallers[LauncherIpcCommand.Launch].MarshalToEnvelope(new TerminateCommand()));
    }

    [Fact]
    public void MinimumVarianceArrivesWhateverTheNumberFormatOfEitherEnd()
    {
        var marshaller = LauncherCommandCache.Instance.Marshallers[LauncherIpcCommand.ConfigureBlankScreenWatchdog];
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // de-DE writes the decimal as 0,25 while en-US reads a dot, so a culture-bound format
            // on either side would change the value.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            var envelope = marshaller.MarshalToEnvelope(new ConfigureBlankScreenWatchdogCommand { MinimumVariance = 0.25 });
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            Assert.Equal(0.25, ((ConfigureBlankScreenWatchdogCommand)marshaller.MarshalFromEnvelope(envelope)).MinimumVariance);
        }
        finally
        {
            // Restores the thread's culture so later tests on the same thread aren't affected.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task SendingWithNoPeerThrows()
    {
        // The server is never opened and so has no peer; the test expects NullReferenceException
        // from SendMessage.
        var server = new NamedPipeServer("ixrivia-nopeer-" + Guid.NewGuid().ToString("N"), null).AsChannel<LauncherIpcMessage, LauncherIpcResponse>();
        await Assert.ThrowsAsync<NullReferenceException>(() => server.SendMessage(new TerminateCommand()));
    }
}
