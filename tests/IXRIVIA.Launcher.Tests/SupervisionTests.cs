using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using IXRIVIA.IPC.Contracts.Launcher;
using IXRIVIA.IPC.Contracts.Launcher.Commands;
using IXRIVIA.IPC.NamedPipes;
using IXRIVIA.Launcher.Extensions;
using IXRIVIA.Launcher.IPC;
using IXRIVIA.Launcher.State;
using IXRIVIA.Launcher.State.Routines;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

/// <summary>
/// SuperviseSignageRoutine on a signage process that only sleeps, with the commands arriving over
/// the launcher's pipe as the signage sends them.
/// </summary>
public class SupervisionTests : IDisposable
{
    private readonly LauncherIpcServer _server = new LauncherIpcServer(NullLoggerFactory.Instance);
    private readonly NamedPipeChannel<LauncherIpcMessage, LauncherIpcResponse> _signagePipe;
    private readonly Process _signage;
    private readonly SuperviseSignageRoutine _routine;
    private readonly Harness.Controller _controller = new Harness.Controller();

    public SupervisionTests()
    {
        _server.Start().Wait();
        _signagePipe = new NamedPipeClient(LauncherIpcServer.SupervisorPipeName) { ConnectTimeout = TimeSpan.FromSeconds(5) }.AsChannel<LauncherIpcMessage, LauncherIpcResponse>();
        _signagePipe.Open().Wait();

        Harness.SetFakeSignage("sleep");
        _signage = Process.Start(Harness.FakeSignagePath);
        _routine = new SuperviseSignageRoutine(NullLoggerFactory.Instance, _signage, null);
        _routine.Run(_controller);
    }

    public void Dispose()
    {
        if (!_routine.RunningTask.IsCompleted)
        {
            _routine.Abort(AbortIntent.Shutdown).Wait(5000);
        }

        try { _signage.Kill(); } catch (Exception) { }
        _signagePipe.Close().Wait();
        _server.Stop().Wait();
    }

    private void Send(ILauncherCommand command) => Assert.True(_signagePipe.SendMessage(command).Wait(5000));

    private IRoutine NextRoutine(int seconds) => _routine.RunningTask.Wait(TimeSpan.FromSeconds(seconds)) ? _routine.RunningTask.Result : null;

    [Fact]
    public void KeepAlivesOfTheSupervisedProcessSetTheTimeoutAfterWhichItIsRestarted()
    {
        Send(new KeepAliveCommand { Source = KeepAliveSource.WebEngine, ProcessId = _signage.Id + 1, SessionId = _signage.SessionId, DeferTimeout = 300 });
        Send(new KeepAliveCommand { Source = KeepAliveSource.ServiceHost, ProcessId = _signage.Id, SessionId = _signage.SessionId, DeferTimeout = 300 });
        Assert.Null(NextRoutine(2));
        Assert.Equal(RunState.SupervisingSignage, _controller.State);

        Send(new KeepAliveCommand { Source = KeepAliveSource.WebApp, ProcessId = _signage.Id, SessionId = _signage.SessionId, DeferTimeout = 300 });
        Assert.IsType<LaunchSignageRoutine>(NextRoutine(5));
        Assert.True(_signage.WaitForExit(5000));
    }

    [Fact]
    public void BlankScreenWatchdogRestartsWhenEveryMeasurementIsBelowTheMinimumVariance()
    {
        // No screen has a variance below 0, and every screen one below 1e9.
        Send(new ConfigureBlankScreenWatchdogCommand { Enabled = true, MinimumVariance = 0, ConsecutiveMeasurements = 2 });
        Assert.Null(NextRoutine(3));

        Send(new ConfigureBlankScreenWatchdogCommand { Enabled = true, MinimumVariance = 1e9, ConsecutiveMeasurements = 2 });
        Assert.IsType<LaunchSignageRoutine>(NextRoutine(6));
        Assert.True(_signage.WaitForExit(5000));
    }

    [Fact]
    public async Task AbortEndsSupervisionWithoutRestartOrKill()
    {
        await _routine.Abort(AbortIntent.Idle);

        // Abort returns once OnRun has ended; the task that wraps it completes a moment later
        Assert.Same(_routine.RunningTask, await Task.WhenAny(_routine.RunningTask, Task.Delay(5000)));
        Assert.Null(_routine.RunningTask.Result);
        Assert.True(_routine.IsAborted);
        Assert.False(_signage.HasExited);
    }

    [Fact]
    public void VarianceIsTheSumOfTheChannelVariancesOfA24BitBitmap()
    {
        // Width 3 gives 9 bytes of pixels in a 12-byte row: the padding must be skipped.
        using (var bitmap = new Bitmap(3, 2, PixelFormat.Format24bppRgb))
        {
            for (var x = 0; x < 3; x++)
            {
                bitmap.SetPixel(x, 0, Color.Black);
                bitmap.SetPixel(x, 1, Color.FromArgb(255, 0, 0));
            }

            Assert.Equal(127.5 * 127.5, bitmap.GetVariance(), 6);

            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Gray);
            }

            Assert.Equal(0, bitmap.GetVariance());
        }
    }
}
