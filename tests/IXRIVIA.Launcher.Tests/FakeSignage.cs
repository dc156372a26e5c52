using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using IXRIVIA.IPC.Contracts.Launcher;
using IXRIVIA.IPC.Contracts.Launcher.Commands;
using IXRIVIA.IPC.Contracts.Signage.WmCopy;
using IXRIVIA.IPC.NamedPipes;

/// <summary>
/// The signage program that the tests register with the launcher: it records its arguments, then
/// per FAKE_SIGNAGE exits at once ("exit"), sends keep-alives to the supervisor pipe ("keepalive",
/// for one keep-alive only if FAKE_SIGNAGE_ONCE names a file not yet there, and answering a terminate
/// message to its Presenter window as the Presenter does) or sleeps.
/// It never runs longer than a minute.
/// </summary>
internal static class FakeSignage
{
    private static int Main(string[] args)
    {
        var argsFile = Environment.GetEnvironmentVariable("FAKE_SIGNAGE_ARGS");
        if (argsFile != null)
        {
            File.AppendAllText(argsFile, string.Join(" ", args) + Environment.NewLine);
        }

        var mode = Environment.GetEnvironmentVariable("FAKE_SIGNAGE");
        if (mode == "exit")
        {
            return 3;
        }

        var deadline = DateTime.Now.AddMinutes(1);
        if (mode == "keepalive")
        {
            var once = Environment.GetEnvironmentVariable("FAKE_SIGNAGE_ONCE");
            var exitAfterFirst = once != null && !File.Exists(once);
            if (exitAfterFirst)
            {
                File.WriteAllText(once, "");
            }

            var pipeName = args.SkipWhile(a => a != "--supervisor-pipe-name").Skip(1).First();
            var client = new NamedPipeClient(pipeName) { ConnectTimeout = TimeSpan.FromSeconds(5) }.AsChannel<LauncherIpcMessage, LauncherIpcResponse>();
            client.Open().Wait();
            var window = new WmCopyReceiver(args.Contains("--power-on-self-test") ? "IXRIVIA.Presenter-POST" : "IXRIVIA.Presenter").Start().Result;
            window.OnMessageReceived += message =>
            {
                client.SendMessage(new TerminateCommand { Intent = TerminateIntent.Signage, Source = ((SignageTerminateWmCopyMessage)message).Source }).Wait(5000);
                Environment.Exit(0);
            };
            var self = Process.GetCurrentProcess();
            while (DateTime.Now < deadline)
            {
                var send = client.SendMessage(new KeepAliveCommand { Source = KeepAliveSource.WebEngine, ProcessId = self.Id, SessionId = self.SessionId, DeferTimeout = 30000 });
                try
                {
                    if (!send.Wait(5000) || exitAfterFirst)
                    {
                        return 2;
                    }
                }
                catch (Exception)
                {
                    // the supervisor is gone
                    return 0;
                }

                Thread.Sleep(250);
            }

            return 0;
        }

        Thread.Sleep(deadline - DateTime.Now);
        return 0;
    }
}
