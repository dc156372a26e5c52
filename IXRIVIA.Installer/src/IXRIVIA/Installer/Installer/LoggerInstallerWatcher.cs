/*
 * An install watcher that only logs progress. It records each step's start time and subtracts the
 * finished step's estimated seconds from a running total of remaining seconds. Each method returns
 * a completed task, and WaitForReady has nothing to wait for.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using IXRIVIA.Installer.Helpers;

namespace IXRIVIA.Installer.Installer;

internal class LoggerInstallerWatcher : IInstallWatcher
{
  private DateTime?   _currentStepStartedAt;
  private IInstallStep _currentStep;

  /// <summary>
  /// Starts at -1, so the first step passed to SetStep is logged as step 0.
  /// </summary>
  private int _currentStepNumber = -1;
  /// <summary>
  /// Holds -1 until SetTotalSteps supplies the estimated total.
  /// </summary>
  private int _sumStepSeconds    = -1;
  private string CurrentStepName
    => _currentStep?.GetType().Name ?? "<NONE>";

  public Task SetCurrentStepProgress(int percentComplete)
  {
    _logger.LogInformation($"step '{CurrentStepName}' is {percentComplete}% complete");
    return Task.CompletedTask;
  }

  public Task SetTotalSteps(int steps, int sumStepSeconds)
  {
    _sumStepSeconds = sumStepSeconds;
    _logger.LogInformation(
      $"installation beginning with {steps} total step(s) requiring approximately {sumStepSeconds} second(s)");
    return Task.CompletedTask;
  }

  public Task SetStep(IInstallStep step)
  {
    // There is no previous step on the first call, so timing is only reported from the second call
    // onward.
    if (_currentStep != null && _currentStepStartedAt.HasValue)
    {
      var stepEndAt     = DateTime.Now;
      var stepCompletedIn = stepEndAt - _currentStepStartedAt;
      _logger.LogInformation(
        $"step '{CurrentStepName}' ({_currentStepNumber}) took {stepCompletedIn.Value.TotalMilliseconds} msec(s) to complete (of {_currentStep.EstimatedSecondsRequired} estimated second(s))");
      // For example, a total of 120 minus a finished step estimated at 30 logs 90 seconds
      // remaining.
      _sumStepSeconds -= _currentStep.EstimatedSecondsRequired;
      _logger.LogInformation(
        $"installation has an estimated {_sumStepSeconds} second(s) remaining");
    }

    _logger.LogInformation($"installation moving to step {step}");
    _currentStep           =  step;
    _currentStepNumber++;
    _currentStepStartedAt  =  DateTime.Now;
    return Task.CompletedTask;
  }

  public Task InstallComplete()
  {
    _logger.LogInformation("installation steps are complete");
    return Task.CompletedTask;
  }

  public Task WaitForReady() => Task.CompletedTask;

  private static readonly ILogger _logger =
    LogManager.Factory.CreateLogger<LoggerInstallerWatcher>();
}
