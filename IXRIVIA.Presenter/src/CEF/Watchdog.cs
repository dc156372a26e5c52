/*
 * Sends blank-screen watchdog settings over the pipe client as a command, then reports the outcome
 * through an optional JavaScript callback. A single instance, built by the private constructor, is
 * exposed through Instance.
 */
using System;
using System.Threading.Tasks;
using CefSharp;
using Microsoft.Extensions.Logging;
using IXRIVIA.Helpers;
using IXRIVIA.IPC.Contracts.Launcher.Commands;
using Rectangle = System.Drawing.Rectangle;

namespace IXRIVIA.CEF
{
    internal class Watchdog
    {
        private readonly ILogger _logger = LogManager.Factory.CreateLogger<Watchdog>();
        
        public static Watchdog Instance => _instance;

        private static readonly Watchdog _instance = new Watchdog();

        private Watchdog()
        {}

        /// <summary>
        /// Returns at once, because the send and the callback run on a thread-pool task.
        /// watchWindow is sent as CaptureWindow.
        /// </summary>
        public void ConfigureBlankScreenWatchdogAsync(bool enabled, int minimumVariance = 100, int consecutiveMeasurements = 5, bool watchWindow = false, IJavascriptCallback onComplete = null)
        {
            Task.Run(async () => {
                _logger.LogInformation($"ConfigureBlankScreenWatchdogAsync; enabled={enabled}, minimumVariance={minimumVariance}, consecutiveMeasurements={consecutiveMeasurements}, watchWindow={watchWindow}");

                try
                {
                    await PipeClientManager.Instance.SendCommand(new ConfigureBlankScreenWatchdogCommand
                    {
                        Enabled = enabled,
                        MinimumVariance = minimumVariance,
                        ConsecutiveMeasurements = consecutiveMeasurements,
                        CaptureWindow = watchWindow,
                    });

                    // A null callback fails this check, so nothing is invoked. On success the
                    // callback receives null, so the page can tell success from failure by whether
                    // the argument is null.
                    if (onComplete?.CanExecute ?? false)
                        if (!onComplete?.IsDisposed ?? true)
                            onComplete.ExecuteAsync(null);
                }
                catch (Exception e)
                {
                    // Any exception from SendCommand is reported only here, as "TypeName:
                    // message", for example "TimeoutException: …".
                    if (onComplete?.CanExecute ?? false)
                        if (!onComplete?.IsDisposed ?? true)
                            onComplete.ExecuteAsync($"{e.GetType().Name}: {e.Message}");
                }
            });
        }
    }
}
