/*
 * Runs install steps one after another and keeps a set of watchers informed. Run first gives every
 * watcher the step count and the summed time estimate, then blocks until all watchers are ready.
 * For each step it announces the step, runs it to completion and forwards its percent progress to
 * every watcher. Watchers are told the install is complete either after the last step or when a
 * step throws. In the second case the failure and its nested causes are logged and the exception
 * is rethrown.
 */
using Microsoft.Extensions.Logging;
using IXRIVIA.Installer.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IXRIVIA.Installer.Installer
{
    class Installer
    {
        // The logger
        private static readonly ILogger _logger = LogManager.Factory.CreateLogger<Installer>();

        // The collection of steps that should be executed by the installer, Properties set by the constructor
        private readonly IEnumerable<IInstallStep> _steps;

        // The collection of watchers that observe this installer, will be passed property values from the constructor
        private readonly IEnumerable<IInstallWatcher> _watchers;

        // Create a new Installer instance with the given steps and watchers
        public Installer(IEnumerable<IInstallStep> steps, IEnumerable<IInstallWatcher> watchers)
        {
            // OfType drops null elements, and the resulting query is lazy. Each later Count, Sum
            // and foreach therefore re-enumerates the sequences passed in.
            _steps = steps.OfType<IInstallStep>();
            _watchers = watchers.OfType<IInstallWatcher>();
        }

        // Runs the installer
        public void Run()
        {
            var totalSteps = _steps.Count();
            // Estimates are summed across steps; for example, steps estimating 60 and 10 seconds
            // give 70.
            var totalEstimatedSeconds = _steps.Sum(step => step.EstimatedSecondsRequired);
            
            foreach (IInstallWatcher watcher in _watchers)
            {
                watcher.SetTotalSteps(totalSteps, totalEstimatedSeconds);
            }

            _logger.LogInformation($"waiting for {_watchers.Count()} install watchers to become ready");
            // Blocks until every watcher's ready task finishes, so no step starts before all
            // watchers can receive updates.
            Task.WaitAll(_watchers.Select(watcher => watcher.WaitForReady()).ToArray());

            var currentStepNumber = 0;

            foreach (var step in _steps)
            {
                if (step == null)
                {
                    continue;
                }

                foreach (IInstallWatcher watcher in _watchers)
                {
                    watcher.SetStep(step);
                }

                try
                {
                    // The callback runs on whatever thread the step reports from, and Wait blocks
                    // until the step's task ends. A failure inside the task surfaces here wrapped
                    // in an AggregateException.
                    step.Execute(stepPercentComplete =>
                    {
                        foreach (IInstallWatcher watcher in _watchers)
                        {
                            watcher.SetCurrentStepProgress(stepPercentComplete);
                        }
                    }).Wait();
                }
                catch (Exception e)
                {
                    _logger.LogError($"installation failed on step '{step.GetType().Name}'; [{e.GetType().Name}]: {e.Message}");

                    // Walks nested aggregates recursively and raises the level by one per nesting;
                    // for example, a step task that fails with a single error is logged at level
                    // 1.
                    void LogInnerExceptions(AggregateException aggregateException, int level)
                    {
                        foreach (var innerException in aggregateException.InnerExceptions)
                        {
                            if (innerException is AggregateException innerAggregateException)
                            {
                                LogInnerExceptions(innerAggregateException, level + 1);
                            }
                            else
                            {
                                _logger.LogError($"with inner exception (level {level}): [{innerException.GetType().Name}]: {innerException.Message}");
                            }
                        }
                    }
                    if (e is AggregateException aggregateException)
                    {
                        LogInnerExceptions(aggregateException, 1);
                    }

                    // Watchers are told the install is complete before the rethrow, so they are
                    // not left waiting on a failed run.
                    foreach (IInstallWatcher watcher in _watchers)
                    {
                        watcher.InstallComplete();
                    }

                    throw e;
                }

                ++currentStepNumber;
            }

            foreach (IInstallWatcher watcher in _watchers)
            {
                watcher.InstallComplete();
            }
        }
    }
}
