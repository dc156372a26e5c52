using System.Threading;
using WUApiLib;

namespace TelvoVio.Plugins.OsUpdateManager
{
    /// <summary>
    ///     <para>
    ///         provides a sink for the <see cref="ISearchCompletedCallback" /> interface.
    ///     </para>
    /// </summary>
    internal sealed class UpdateSearcherCompleteHandler : ISearchCompletedCallback
    {
        /// <summary>
        /// Manual reset: once a search completes, every later wait returns immediately, so use one
        /// instance per search.
        /// </summary>
        private readonly ManualResetEvent _OnSearchComplete;

        public UpdateSearcherCompleteHandler() : this( null ) { }

        /// <param name="initialCallback"></param>
        public UpdateSearcherCompleteHandler( OnSearchCompleteDelegate initialCallback )
        {
            if ( initialCallback != null )
            {
                OnSearchComplete += initialCallback;
            }

            // Unsignalled at start so waits block until the search completion callback arrives.
            _OnSearchComplete = new ManualResetEvent( false );
        }

        /// <param name="searchJob"></param>
        /// <param name="e"></param>
        public void Invoke( ISearchJob searchJob, ISearchCompletedCallbackArgs e )
        {
            // Set before subscribers run, so the waiting thread may continue while they execute.
            _OnSearchComplete.Set();
            OnSearchComplete?.Invoke( searchJob );
        }

        /// <summary>
        ///     <para>
        ///         waits for search complete
        ///     </para>
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public bool WaitForSearchComplete( int timeout )
        {
            return _OnSearchComplete.WaitOne( timeout );
        }

        public event OnSearchCompleteDelegate OnSearchComplete;

        /// <summary>
        ///     <para>
        ///         A delegate that is used to propagate the <see cref="ISearchCompletedCallback" /> interface event
        ///     </para>
        /// </summary>
        public delegate void OnSearchCompleteDelegate( ISearchJob searchJob );
    }
}
