/*
 * Relays Windows Update installation progress callbacks to subscribers of a C# event, passing the
 * job and its progress arguments through unchanged.
 */
using WUApiLib;

namespace TelvoVio.Plugins.OsUpdateManager
{
    /// <summary>
    /// Relays install progress callbacks; the null-conditional call makes the parameterless
    /// constructor usable without subscribers.
    /// </summary>
    public class UpdateInstallProgressChangedHandler : IInstallationProgressChangedCallback
    {
        public UpdateInstallProgressChangedHandler() { }

        public UpdateInstallProgressChangedHandler( OnUpdateInstallProgressChangedDelegate initialCallback )
        {
            // Adding a null callback leaves the event without subscribers, so Invoke then does
            // nothing.
            OnUpdateInstallProgressChanged += initialCallback;
        }

        public event OnUpdateInstallProgressChangedDelegate OnUpdateInstallProgressChanged;

        public void Invoke( IInstallationJob installationJob, IInstallationProgressChangedCallbackArgs e )
        {
            OnUpdateInstallProgressChanged?.Invoke( installationJob, e );
        }

        /// <summary>
        /// Passes both the job and the progress arguments, unlike the completion handler's
        /// delegate, which passes only the job.
        /// </summary>
        public delegate void OnUpdateInstallProgressChangedDelegate(
                IInstallationJob installationJob,
                IInstallationProgressChangedCallbackArgs e );
    }
}
