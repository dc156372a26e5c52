/*
 * An install watcher that drives InstallProgressForm on its own foreground UI thread. A static
 * window and lock allow one watcher per process. Step estimates in seconds are turned into an
 * overall percent plus a fake advance toward the percent expected when the current step ends.
 * Callers should await WaitForReady before relying on the window, and call SetTotalSteps before
 * SetStep.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using IXRIVIA.Installer.Helpers;

namespace IXRIVIA.Installer.Installer;

internal class WinFormInstallerWatcher : IInstallWatcher
{
  private static readonly ILogger    _logger  =
    LogManager.Factory.CreateLogger<WinFormInstallerWatcher>();
  /// <summary>
  /// Static, so only one window, created on the UI thread, exists per process.
  /// </summary>
  private static InstallProgressForm _wnd;
  private static object              _padlock = new();
  private IInstallStep _currentStep;
  private int _sumStepSeconds             = -1;
  private int _sumStepSecondsRemaining    = -1;
  private int _overallPercentComplete     = -1;
  private int _countSteps                 = -1;
  private int _currentStepNumber          = -1;

  public WinFormInstallerWatcher()
  {
    // The check is repeated on the new thread, because _wnd is only assigned there.
    lock (_padlock)
      if (_wnd != null)
        throw new Exception("an instance of WinFormInstallerWatcher was already created.");

    new Thread(() =>
    {
      lock (_padlock)
      {
        if (_wnd != null)
          throw new Exception("an instance of WinFormInstallerWatcher was already created.");
        _wnd = new ();
      }

      // Runs the message loop until the form closes. Because the thread is a foreground thread, it
      // keeps the process alive until then.
      Application.Run(_wnd);
    })
    {
      Name = "InstallProgressFormThread",
      IsBackground = false
    }.Start();
  }

  public static InstallProgressForm Form => _wnd;

  public Task SetCurrentStepProgress(int percentComplete)
  {
    return Task.Run(() =>
    {
      // Example: with a total of 100 seconds, 60 remaining and a current step of 20 seconds at
      // 50%, the result is floor((40 + 10) / 100 * 100) = 50%.
      var overallPercentComplete = _currentStep == null
        ? 0
        : (int)Math.Floor((_sumStepSeconds - _sumStepSecondsRemaining + (percentComplete/100.0 * _currentStep.EstimatedSecondsRequired)) / _sumStepSeconds * 100.0);
      
      // Don't spam-update the progress bar doing nothing!
      if (overallPercentComplete != _overallPercentComplete)
      {
        _overallPercentComplete = overallPercentComplete;

        // Estimate the overall progress once the current step completes, so the progress bar can be advanced towards it
        var uponStepComplete = _currentStep == null
          ? 0
          : (int)Math.Floor((double)(_sumStepSeconds - _sumStepSecondsRemaining + _currentStep.EstimatedSecondsRequired) / _sumStepSeconds * 100.0);
        // In the same example, uponStepComplete is 60% and 10 seconds remain, so the form fakes 10
        // percent over 10 seconds.
        var secondsRemainingInStep = _currentStep == null
          ? 0
          : (int)Math.Floor((100 - percentComplete)/100.0*_currentStep.EstimatedSecondsRequired);

        _logger.LogInformation($"overall installation progress is {overallPercentComplete}%; will fake increment to {uponStepComplete  }% over {secondsRemainingInStep} second(s)");
        _wnd?.SetProgress(overallPercentComplete, uponStepComplete - overallPercentComplete, secondsRemainingInStep);
      }
    });
  }

  public Task SetTotalSteps(int steps, int sumStepSeconds)
  {
    return Task.Run(() =>
    {
      _countSteps    = steps;
      _currentStepNumber = 0;
      // Resets counters, so the first SetStep shows step 1.
      _sumStepSecondsRemaining = _sumStepSeconds = sumStepSeconds;
      _wnd?.SetStepDescription($"[ 0 / {_countSteps} ]: beginning installation");
    });
  }

  public async Task SetStep(IInstallStep step)
  {
    // The finished step's estimate moves out of the remaining seconds before the new step's
    // progress is computed.
    if (_currentStep != null)
      _sumStepSecondsRemaining -= _currentStep.EstimatedSecondsRequired;
    _currentStep = step;
    _currentStepNumber++;
    // Awaited so the bar and fake target update before the label changes.
    await SetCurrentStepProgress(0);
    _wnd?.SetStepDescription($"[ {_currentStepNumber} / {_countSteps} ]: {_currentStep.Title}");
  }

  public Task InstallComplete()
  {
    _wnd?.Terminate();
    return Task.CompletedTask;
  }

  /// <summary>
  /// Spins until the UI thread has created the window, then returns the form's ready task, which
  /// Task.Run unwraps.
  /// </summary>
  public Task WaitForReady() => Task.Run(() => { SpinWait.SpinUntil(() => _wnd != null); return _wnd.WaitForReady(); });
}
