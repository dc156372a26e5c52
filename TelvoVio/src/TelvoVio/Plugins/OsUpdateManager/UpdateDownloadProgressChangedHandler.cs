/*
 * Relays Windows Update download-progress callbacks to a C# event. The constructor subscribes the
 * given delegate, and Invoke passes the job and the progress arguments to every subscriber, on the
 * thread that called Invoke.
 */
using WUApiLib;

namespace TelvoVio.Plugins.OsUpdateManager
{
    public class UpdateDownloadProgressChangedHandler : IDownloadProgressChangedCallback
    {
        public UpdateDownloadProgressChangedHandler( OnUpdateDownloadProgressChangedDelegate initialCallback )
        {
            OnDownloadProgressChanged += initialCallback;
        }

        public event OnUpdateDownloadProgressChangedDelegate OnDownloadProgressChanged;

        public void Invoke( IDownloadJob downloadJob, IDownloadProgressChangedCallbackArgs e )
        {
            OnDownloadProgressChanged.Invoke( downloadJob, e );
        }

        /// <param name="downloadJob"></param>
        /// <param name="progressEvent"></param>
        public delegate void OnUpdateDownloadProgressChangedDelegate(
                IDownloadJob downloadJob,
                IDownloadProgressChangedCallbackArgs progressEvent );
    }
}
