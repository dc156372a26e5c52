/*
 * Gives the JavaScript side diagnostic actions through a singleton: blocking the main form's UI
 * thread for a while, ending the process, calling a native function pointer at a fixed small
 * address, and opening the statistics window.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CefSharp;
using Microsoft.Extensions.Logging;
using IXRIVIA.Helpers;

namespace IXRIVIA.CEF
{
    internal class Diagnostics
    {
        private static readonly Diagnostics _instance = new Diagnostics();

        public static Diagnostics Instance => _instance;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void UNMANAGED_CALLBACK();

        private readonly ILogger _logger = LogManager.Factory.CreateLogger<Diagnostics>();
        private Diagnostics() {}

        /// <summary>
        /// Returns at once. A pool task uses Invoke to run a sleep on the main form's thread, so
        /// the UI is blocked for millisecondsTimeout milliseconds, and onComplete is then started
        /// but not awaited.
        /// </summary>
        public void LockUiThreadAsync(int millisecondsTimeout, IJavascriptCallback onComplete = null)
        {
            _logger.LogWarning($"LockUiThreadAsync; millisecondsTimeout={millisecondsTimeout}");
            Task.Factory.StartNew(() =>
            {
                IxriviaJavaScriptFacade.MainForm.Invoke((Action)(() =>
                {
                    Thread.Sleep(millisecondsTimeout);

                    if (onComplete?.CanExecute == true)
                        if (onComplete?.IsDisposed == false)
                            onComplete.ExecuteAsync();
                }));
            });
        }

        public void HardExit(int? exitCode = null)
        {
            // A null exitCode exits with 0.
            System.Environment.Exit(exitCode ?? 0);
        }

        public void CdeclInvokeIllegalAddress()
        {
            _logger.LogWarning("CdeclInvokeIllegalAddress");
            // Wraps address 123 as a cdecl delegate and calls it, so native execution jumps to
            // that address.
            Marshal.GetDelegateForFunctionPointer<UNMANAGED_CALLBACK>(new IntPtr(123)).Invoke();
        }

        public void ShowSystemStatistics()
        {
            _logger.LogInformation("ShowSystemStatistics called");
            
            // Invoke runs the window call on the UI thread and blocks the caller until it returns.
            IxriviaJavaScriptFacade.MainForm.Invoke((Action)IxriviaJavaScriptFacade.MainForm.ShowSystemStatisticsWindow);
        }
    }
}
