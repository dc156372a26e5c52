/*
 * Keeps a device information tree refreshed on a background thread and gives callers, including
 * JavaScript callbacks, access to it only while no refresh is running. The private constructor of
 * the singleton starts a loop that calls the root's Update, waits for it, raises
 * OnDeviceInfoUpdateComplete, releases first-update waiters, and then pauses five seconds until
 * the cancellation source is cancelled. Readers take the same lock on the instance as the loop:
 * when _updateTask is null they act on the root at once, otherwise they await that task and then
 * act under the lock.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CefSharp;
using Microsoft.Extensions.Logging;
using IXRIVIA.DeviceInfo;
using IXRIVIA.Helpers;

namespace IXRIVIA.CEF
{
    internal class DeviceInfo
    {
        private static readonly DeviceInfo _instance = new DeviceInfo();

        private readonly ILogger _logger = LogManager.Factory.CreateLogger<DeviceInfo>();
        private readonly DeviceRootInfoEntry _root = new DeviceRootInfoEntry();
        private readonly Thread _updateRoutineThread;
        private readonly CancellationTokenSource _shutdownCts = new CancellationTokenSource();
        private Task _updateTask;
        private volatile bool _hasUpdated = false;

        public delegate void OnDeviceInfoUpdateCompleteDelegate(DeviceRootInfoEntry rootEntry);

        public static event OnDeviceInfoUpdateCompleteDelegate OnDeviceInfoUpdateComplete;
        
        public static DeviceInfo Instance => _instance;

        private DeviceInfo()
        {
            // The background flag keeps this loop from holding the process open once the
            // foreground threads end.
            _updateRoutineThread = new Thread(UpdateRoutine) { IsBackground = true };
            _updateRoutineThread.Start();
        }

        private void UpdateRoutine()
        {
            _logger.LogInformation("starting background update of DeviceInfo tree");
            while (!_shutdownCts.IsCancellationRequested)
            {
                _logger.LogDebug("updating DeviceInfo tree");

                lock (this)
                {
                    // Publishing the task under the lock is what tells readers that an update is
                    // running and must be awaited first.
                    _updateTask = _root.Update();
                }

                // A failed update is only logged, and the loop still raises the event and releases
                // the waiters, so the first update means the first finished attempt, not the first
                // successful one.
                try { _updateTask.Wait(); }
                catch (Exception ex)
                {
                    _logger.LogWarning($"DeviceInfo update failed; [{ex.GetType().Name}]: {ex.Message}");
                }

                // Raised on this background thread, outside the lock and before _updateTask is
                // cleared.
                OnDeviceInfoUpdateComplete?.Invoke(_root);

                lock (this)
                {
                    _updateTask = null;
                    _hasUpdated = true;

                    foreach (var awaiter in _firstUpdateAwaiters)
                    {
                        awaiter.TrySetResult(null);
                    }
                    _firstUpdateAwaiters.Clear();
                }

                try
                {
                    // Pauses five seconds between refreshes, and the shutdown token lets
                    // cancellation cut the pause short.
                    Task.Delay(5000, _shutdownCts.Token).Wait();
                }
                catch (TaskCanceledException)
                { /*do nothing*/ }
            }
            _logger.LogInformation("exiting background updater for the DeviceInfo tree");
        }

        /// <summary>
        /// The loop completes these with null after its first pass and then empties the list, and
        /// WaitForFirstUpdateComplete adds to it only while _hasUpdated is false.
        /// </summary>
        private readonly System.Collections.Generic.SynchronizedCollection<TaskCompletionSource<object>>
            _firstUpdateAwaiters = new System.Collections.Generic.SynchronizedCollection<TaskCompletionSource<object>>();

        public async Task WaitForFirstUpdateComplete()
        {
            var tcs = new TaskCompletionSource<object>();
            // Under the updater's lock, so the waiter is neither added while the updater completes
            // the list nor after it did.
            lock (this)
            {
                if (_hasUpdated) { return; }

                _firstUpdateAwaiters.Add(tcs);
            }
            await tcs.Task;
        }

        /// <summary>
        /// If an update is running and then faults, awaiting it rethrows that exception here, so
        /// action is skipped and the caller gets the exception.
        /// </summary>
        public async Task UseDeviceInfoRootUnderLockAsyncInternal(Action<DeviceRootInfoEntry> action)
        {
            Task updateTask = null;

            lock (this)
            {
                updateTask = _updateTask;
                if (updateTask == null)
                {
                    action(_root);
                    return;
                }
            }

            await updateTask;

            lock (this)
            {
                action(_root);
            }
        }

        /// <summary>
        /// Uses the same wait-then-act pattern, returning the root's serialization, so a failed
        /// update reaches the caller as an exception.
        /// </summary>
        public async Task<object> GetDeviceInfoAsyncInternal()
        {
            _logger.LogDebug("GetDeviceInfoAsync called");

            Task updateTask = null;
            lock (this)
            {
                updateTask = _updateTask;
                if (updateTask == null)
                {
                    _logger.LogDebug("DeviceInfo tree is not being updated currently; serializing data now");
                    return _root.Serialize();
                }
            }

            _logger.LogDebug("DeviceInfo tree is being updated; waiting for update to complete");
            
            await updateTask;

            lock (this)
            {
                _logger.LogDebug("DeviceInfo tree update complete; serializing data now");
                return _root.Serialize();
            }
        }

        /// <summary>
        /// Returns at once and runs the lookup on the thread pool. Its outcome goes only to
        /// onComplete, with the result, or with null and the exception, and only when the callback
        /// can execute and is not disposed.
        /// </summary>
        public void GetDeviceInfoAsync(IJavascriptCallback onComplete)
        {
            Task.Run(async () =>
            {
                var now = DateTime.Now;
                try
                {
                    var result = await GetDeviceInfoAsyncInternal();
                    _logger.LogDebug($"GetDeviceInfoAsync after {(DateTime.Now - now).TotalMilliseconds} msec(s)");

                    if (onComplete?.CanExecute == true)
                        if (onComplete?.IsDisposed == false)
                            await onComplete.ExecuteAsync(result);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug($"GetDeviceInfoAsync after {(DateTime.Now - now).TotalMilliseconds} msec(s)");

                    if (onComplete?.CanExecute == true)
                        if (onComplete?.IsDisposed == false)
                            await onComplete.ExecuteAsync(null, ex);
                }
            });
        }
    }
}
