using System.Threading;
using WUApiLib;

namespace TelvoVio.Plugins.OsUpdateManager
{
    /// <summary>
    ///     <para>
    ///         Callback sink used to listen for Windows Update completion events.
    ///         We implement this in a dedicated class so that we can synchronously wait for the server
    ///         to complete. In-spite of what the documentation may say, Windows Update does not
    ///         appear to be multi-thread friendly.
    ///     </para>
    /// </summary>
    public class UpdateDownloadCompleteHandler : IDownloadCompletedCallback
    {
        /// <summary>
        /// Manual reset: once set it stays signalled, so every later wait returns true at once and
        /// the handler serves a single download job.
        /// </summary>
        private readonly ManualResetEvent _OnDownloadComplete;

        public UpdateDownloadCompleteHandler() : this( null ) { }

        /// <summary>
        ///
        /// </summary>
        /// <param name="initialCallback"></param>
        public UpdateDownloadCompleteHandler( OnUpdateDownloadCompleteDelegate initialCallback )
        {
            if ( initialCallback != null )
            {
                OnUpdateDownloadComplete += initialCallback;
            }

            // Starts unsignalled so a wait made before the callback arrives blocks until Invoke
            // runs or the timeout passes.
            _OnDownloadComplete = new ManualResetEvent( false );
        }

        /// <param name="downloadJob"></param>
        /// <param name="e"></param>
        public void Invoke( IDownloadJob downloadJob, IDownloadCompletedCallbackArgs e )
        {
            // The event is set before subscribers run, so a waiter may resume while the subscriber
            // callbacks are still running on the callback thread.
            _OnDownloadComplete.Set();
            OnUpdateDownloadComplete?.Invoke( downloadJob );
        }

        /// <summary>
        ///     <para>
        ///         waits for the <see cref="IDownloadCompletedCallback" /> interface to become set
        ///     </para>
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public bool WaitForDownloadComplete( int timeout )
        {
            return _OnDownloadComplete.WaitOne( timeout );
        }

        public event OnUpdateDownloadCompleteDelegate OnUpdateDownloadComplete;

        /// <param name="downloadJob"></param>
        public delegate void OnUpdateDownloadCompleteDelegate( IDownloadJob downloadJob );
    }
}
