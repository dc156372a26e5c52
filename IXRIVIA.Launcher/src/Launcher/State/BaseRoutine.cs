using System;
using System.Threading;
using System.Threading.Tasks;
using IXRIVIA.Launcher.State.Routines;

namespace IXRIVIA.Launcher.State
{
    /// <summary>
    /// Base for routines run one at a time by StateManager; OnRun returns the next routine to run,
    /// or null to return to Idle.
    /// </summary>
    internal abstract class BaseRoutine : IRoutine
    {
        private readonly ManualResetEventSlim _stopCompleteSignal = new();
        private CancellationTokenSource _shutdownCts;

        protected IStateManagerController StateManagerController;

        #region IRoutine Interface Implementation

        /// <summary>
        /// Abort only completes after OnRun has finished, because it waits on the signal set in
        /// Run's finally block. Calling it before Run leaves _shutdownCts null; once that finally
        /// block has disposed _shutdownCts there is nothing left to cancel.
        /// </summary>
        public async Task Abort(AbortIntent intent)
        {
            IsAborted = true;
            await OnAbort(intent);

            try
            {
                _shutdownCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            await _stopCompleteSignal.WaitHandle.WaitOneAsync();
        }

        public Task<IRoutine> Run(IStateManagerController stateManagerController)
        {
            StateManagerController = stateManagerController;
            _shutdownCts = new CancellationTokenSource();

            // LongRunning gives the loop its own thread, and Unwrap makes RunningTask track the
            // async body rather than the outer task.
            RunningTask = Task.Factory.StartNew(async () =>
            {
                try
                {
                    return await OnRun(_shutdownCts.Token);
                }
                finally
                {
                    // The signal is set before disposal so a waiting Abort is released even when
                    // OnRun throws.
                    _stopCompleteSignal.Set();
                    _shutdownCts?.Dispose();
                }
            }, TaskCreationOptions.LongRunning).Unwrap();

            return RunningTask;
        }

        public Task<IRoutine> RunningTask { get; private set; }

        public bool IsAborted { get; private set; }

        #endregion

        protected virtual Task OnAbort(AbortIntent intent) => Task.CompletedTask;

        protected abstract Task<IRoutine> OnRun(CancellationToken cancellationToken);
    }
}
