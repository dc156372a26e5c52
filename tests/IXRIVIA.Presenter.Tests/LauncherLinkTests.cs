/*
 * Each test triggers an action in the in-process Presenter, then waits through
 * PresenterFixture.WaitFor for the matching command on the launcher's pipe, picked by a predicate
 * on its fields. The process id in each command must be this test process's own, since the
 * Presenter runs inside it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using IXRIVIA.IPC.Contracts.Launcher.Commands;
using Xunit;

namespace IXRIVIA.Presenter.Tests
{
  /// <summary>The commands that reach the launcher's pipe from the running Presenter.</summary>
  [Collection("Presenter")]
  public class LauncherLinkTests
  {
    private static readonly int ProcessId = Process.GetCurrentProcess().Id;
    private readonly PresenterFixture _fx;

    public LauncherLinkTests(PresenterFixture fx)
    {
      _fx = fx;
    }

    [Fact]
    public void StartPageLoadHidesTheSplash()
    {
      // Waits for the splash toggle whose Hide flag is true.
      var splash = _fx.WaitFor<ToggleSplashScreenCommand>(c => c.Hide == true);
      Assert.Equal(ProcessId, splash.ProcessId);
      Assert.NotNull(_fx.ProgramMain);
    }

    [Fact]
    public void PingSendsAKeepAliveAsTheWebEngine()
    {
      CEF.Application.Instance.Ping("resource://post.html", 45000);

      // The defer timeout passed to Ping must be the one the launcher receives, tagged as coming
      // from the web engine.
      var keepAlive = _fx.WaitFor<KeepAliveCommand>(c => c.DeferTimeout == 45000);
      Assert.Equal(KeepAliveSource.WebEngine, keepAlive.Source);
      Assert.Equal(ProcessId, keepAlive.ProcessId);
    }

    [Fact]
    public void APingWhileAKeepAliveIsSentKeepsItsTimeout()
    {
      CEF.Application.Instance.Ping("resource://post.html", 41000);
      _fx.WaitFor<KeepAliveCommand>(c => c.DeferTimeout == 41000);

      // the launcher has the keep-alive before its sender has the acknowledgement
      CEF.Application.Instance.Ping("resource://post.html", 43000);
      // The second ping must still arrive with 43000, rather than being lost while the first one
      // is being acknowledged.
      _fx.WaitFor<KeepAliveCommand>(c => c.DeferTimeout == 43000);
    }

    [Fact]
    public void WatchdogConfigurationReachesTheLauncher()
    {
      var done = new RecordingCallback();
      // The arguments map onto Enabled, MinimumVariance, ConsecutiveMeasurements and
      // CaptureWindow, as the asserts below check.
      CEF.Watchdog.Instance.ConfigureBlankScreenWatchdogAsync(true, 42, 7, true, done);

      var command = _fx.WaitFor<ConfigureBlankScreenWatchdogCommand>(c => c.ConsecutiveMeasurements == 7);
      Assert.True(command.Enabled);
      Assert.Equal(42, command.MinimumVariance);
      Assert.True(command.CaptureWindow);
      Assert.True(done.Called.Wait(PresenterFixture.Timeout));
      // The callback must have been called, and its first argument must be null.
      Assert.Null(done.Called.Result?[0]);
    }

    [Fact]
    public void ShutdownSendsTerminateAndClosesTheWindow()
    {
      Main main = null;
      var shown = new ManualResetEventSlim();
      // A second Main runs on its own STA thread with a message loop. This lets Shutdown be
      // invoked on its UI thread and lets the test observe the window closing.
      var thread = new Thread(() =>
      {
        main = new Main(true, "resource://post.html");
        main.Shown += (s, e) => shown.Set();
        System.Windows.Forms.Application.Run(main);
      });
      thread.SetApartmentState(ApartmentState.STA);
      thread.Start();
      try
      {
        Assert.True(shown.Wait(PresenterFixture.Timeout));
        main.Invoke(new Action(() => main.Shutdown("UserInterrupt")));

        var terminate = _fx.WaitFor<TerminateCommand>(c => c.Source == "UserInterrupt");
        Assert.Equal(TerminateIntent.Signage, terminate.Intent);
        // The message loop must end so the thread finishes, and the form must be disposed
        // afterwards.
        Assert.True(thread.Join(PresenterFixture.Timeout));
        Assert.True(main.IsDisposed);
      }
      finally
      {
        // the other page objects act on the Presenter's own window again
        new IxriviaJavaScriptFacade(_fx.ProgramMain, null);
      }
    }
  }
}
