using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IXRIVIA.Core;
using IXRIVIA.IPC.Contracts.Launcher;
using IXRIVIA.IPC.Contracts.Launcher.Commands;
using IXRIVIA.IPC.NamedPipes;
using IXRIVIA.Launcher.IPC;
using IXRIVIA.Launcher.State;
using Xunit;

public class LaunchTests
{
    private static bool WaitUntil(Func<bool> condition, int seconds)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!condition() && DateTime.Now < until)
        {
            Thread.Sleep(100);
        }

        return condition();
    }

    /// <summary>
    /// launch (the launcher's state machine lives once in a process, so this one test follows a
    /// launcher from start to end): it starts the signage with the supervisor pipe, restarts it
    /// when it exits, takes a second launch and a terminate forwarded from other invocations, and
    /// ends on the terminate that the signage sends back.
    /// </summary>
    [Fact]
    public void LaunchSupervisesTheSignageAndTakesForwardedCommands()
    {
        var argsFile = Path.Combine(PathResolver.RootStoragePath, "launch-args.txt");
        Harness.SetFakeSignage("keepalive", argsFile, Path.Combine(PathResolver.RootStoragePath, "launch-once"));
        Harness.Launcher("versions", "add", Harness.FakeSignagePath, "5.0.0.0");

        var keepAlivePids = new ConcurrentDictionary<int, bool>();
        var received = new ConcurrentQueue<ILauncherCommand>();
        LauncherIpcServer.OnCommandReceived += (sender, command) =>
        {
            received.Enqueue(command);
            if (command is KeepAliveCommand keepAlive)
            {
                keepAlivePids[keepAlive.ProcessId] = true;
            }
        };

        var exitCode = -1;
        var launcher = new Thread(() => exitCode = Harness.Launcher("launch", "--signage-version", "5.0.0.0")) { IsBackground = true };
        launcher.Start();
        try
        {
            // The first signage exits after its first keep-alive; the launcher starts it again.
            Assert.True(WaitUntil(() => keepAlivePids.Count == 2, 30), $"keep-alives from {keepAlivePids.Count} signage process(es)");
            Assert.All(File.ReadAllLines(argsFile), line => Assert.Equal($"launch --supervisor-pipe-name {LauncherIpcServer.SupervisorPipeName}", line));

            var pidFile = PidFile.Load("IXRIVIA.Launcher", true, null);
            Assert.True(pidFile.Exists);
            Assert.Equal(LauncherIpcServer.SupervisorPipeName, pidFile.Metadata["PipeName"]);

            // A second launch forwards to this one, which is not idle and so starts nothing.
            Assert.Equal(0, Harness.Launcher("launch"));
            Assert.Contains(received, c => c is LaunchCommand);
            Thread.Sleep(1500);
            Assert.Equal(2, keepAlivePids.Count);
            Assert.Equal(2, File.ReadAllLines(argsFile).Length);

            // terminate both forwards a terminate command; the launcher hands it to the signage's
            // window, and the signage's terminate then ends the launcher, as "both" asks.
            Assert.Equal(0, Harness.Launcher("terminate", "both"));
            Assert.True(launcher.Join(TimeSpan.FromSeconds(30)), "the launcher did not end");
            Assert.Contains(received, c => c is TerminateCommand t && t.Source == "CLI" && t.Intent == TerminateIntent.Both);
            Assert.Contains(received, c => c is TerminateCommand t && t.Source == "CliForwarded" && t.Intent == TerminateIntent.Signage);
            Assert.True(StateManager.Instance.EndOnTerminate);
            Assert.Equal(0, exitCode);
            Assert.False(File.Exists(pidFile.Path));
        }
        finally
        {
            foreach (var pid in keepAlivePids.Keys)
            {
                try { Process.GetProcessById(pid).Kill(); } catch (Exception) { }
            }
        }
    }

    [Fact]
    public void TerminateFailsWhenNoLauncherAnswers()
    {
        // A pid file left by a launcher that has gone.
        File.WriteAllLines(PidFile.GetPath("IXRIVIA.Launcher", true, 4242), new[] { "999999", "PipeName=IXRIVIA.Launcher-gone" });
        try
        {
            Assert.Equal(1, Harness.Launcher("terminate", "both"));
            Assert.Equal(1, Harness.Launcher("terminate", "both", "--session-id", "4242"));
        }
        finally
        {
            File.Delete(PidFile.GetPath("IXRIVIA.Launcher", true, 4242));
        }
    }
}
