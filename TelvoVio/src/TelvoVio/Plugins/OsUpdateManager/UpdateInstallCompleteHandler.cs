using System.Threading;
using WUApiLib;

namespace TelvoVio.Plugins.OsUpdateManager
{
    /// <summary>
    ///     <para>
    ///         provides a sink for the Windows Installation Complete event. There is a bit of trickery here,
    ///         existing Event/Delegates in C# are not externally able to allow for these sorts of operations.
    ///         Instead we have set up an an inner event handler that can create its own delegate sinks,
    ///         and are then passed off to WUAPI; completing a full forward-backward callback.
    ///     </para>
    /// </summary>
    public class UpdateInstallCompleteHandler : IInstallationCompletedCallback
    {
        /// <summary>
        /// Manual reset: after one completion it stays signalled, so a handler instance covers one
        /// installation job.
        /// </summary>
        private readonly ManualResetEvent _OnInstallComplete;

        public UpdateInstallCompleteHandler() : this( null ) { }

        public UpdateInstallCompleteHandler( OnUpdateInstallCompleteDelegate initialCallback )
        {
            if ( initialCallback != null )
            {
                OnUpdateInstallationComplete += initialCallback;
            }

            // Created unsignalled; WaitForInstallComplete blocks until Invoke runs or the timeout
            // elapses.
            _OnInstallComplete = new ManualResetEvent( false );
        }

        public event OnUpdateInstallCompleteDelegate OnUpdateInstallationComplete;

        public void Invoke( IInstallationJob installationJob, IInstallationCompletedCallbackArgs e )
        {
            // Signalling happens before the subscribers run, so a waiting thread can proceed while
            // they still execute.
            _OnInstallComplete.Set();
            OnUpdateInstallationComplete?.Invoke( installationJob );
        }

        /// <summary>
        ///     <para>
        ///         waits for the Installation complete event to be set
        ///     </para>
        /// </summary>
        /// <param name="timeout">the duration to wait, in ms</param>
        /// <returns></returns>
        public bool WaitForInstallComplete( int timeout )
        {
            return _OnInstallComplete.WaitOne( timeout );
        }

        /// <summary>
        ///     <para>
        ///         A delegate that is used to propagate the <see cref="IInstallationCompletedCallback" /> interface event
        ///     </para>
        /// </summary>
        public delegate void OnUpdateInstallCompleteDelegate( IInstallationJob installationJob );
    }
}
