using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using IXRIVIA.DownloadManager.Downloaders;
using IXRIVIA.DownloadManager.Threading;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using IXRIVIA.DownloadManager.LocalCache;

namespace IXRIVIA.DownloadManager
{
  public class DownloadManager : IDownloadManager
  {
    private static object _padlock = new object();
    private static DownloadManager _instance;
    public ILocalCache LocalCache { get; set; }
    public DebugLogDelegate Debug { get; set; }
    public static DownloadManager Instance
    {
      get
      {
        lock (_padlock)
        {
          if (_instance == null)
          {
            // Set once, before the first instance exists, and it affects every HTTP connection in
            // the process, not only these downloads.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            _instance = new DownloadManager();
          }
          return _instance;
        }
      }
    }

    /// <summary>
    /// At most two downloads run at once; further tasks wait in this scheduler's queue.
    /// </summary>
    private TaskScheduler _taskScheduler = new LimitedConcurrencyLevelTaskScheduler(2);
    private CancellationTokenSource _shutdown = new CancellationTokenSource();
    /// <summary>
    /// Guarded by _padlock; only downloads still running are held here, and each is removed when
    /// its task ends.
    /// </summary>
    private Dictionary<string, BaseDownloadTask> _tasksById = new Dictionary<string, BaseDownloadTask>();

    private DownloadManager()
    {
			// The cache's log messages go through Debug on each call, so setting Debug later still
			// captures them.
			this.LocalCache = new JsonLocalCache(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ixrivia.store", "assets2"), (level, message) => 
      {
        Debug?.Invoke(level, message);
      });
    }

    private IDownloadTask GetPendingDownloadTask(string taskId)
    {
      // check if we have already have this download queued. If so, return that download task;
			if (_tasksById.ContainsKey(taskId))
			{
				Debug?.Invoke(LogLevel.debug, $"taskId {taskId} is already queued, returning existing download task");
				return _tasksById[taskId];
			}

			return null;
    }

    private IDownloadTask GetAlreadyCachedDownloadTask(string taskId)
    {
      // wrap the file in an AlreadyCachedDownloadTask, so we always have a consistent interface
			// for callers
      try
      {
				CacheItem item = this.LocalCache.GetItem(taskId);
				Debug?.Invoke(LogLevel.debug, $"taskId {taskId} found in cache, returning AlreadyCachedDownloadTask");
        return new AlreadyCachedDownloadTask(taskId, item);
      }
      catch (FileNotFoundException)
      {
				Debug?.Invoke(LogLevel.debug, $"cache miss for taskId {taskId}");
      }

			return null;
    }

    private IDownloadTask CreateNewUriDownloadTask(string taskId, Uri uri)
    {
			UriDownloadTask task = UriDownloadTask.Create(uri, this.LocalCache, _shutdown.Token, this.Debug);
			Debug?.Invoke(LogLevel.debug, $"creating UriDownloadTask for taskId {taskId}");
			task.Start(_taskScheduler);
	    // Removal runs on success, failure or cancellation alike, so a failed id can be requested
	    // again and will start a new download.
	    task.Task.ContinueWith((_) => {
				lock (_padlock)
				{
					Debug?.Invoke(LogLevel.debug, $"removing task {taskId} from internal register");
					_tasksById.Remove(taskId);
				}
			});
			// Added after Start, but both enqueue paths hold _padlock, so the removal continuation
			// cannot run before this Add.
			_tasksById.Add(taskId, task);
			return task;
    }

    private IDownloadTask CreateNewAssetDownloadTask(string taskId, string assetUuid, Func<AssetInfo, bool> selector = null)
    {
      IxriviaAssetDownloadTask task = IxriviaAssetDownloadTask.Create(assetUuid, this.LocalCache, selector, _shutdown.Token, Debug);
			Debug?.Invoke(LogLevel.debug, $"creating IxriviaAssetDownloadTask for taskId {taskId}");
			task.Start(_taskScheduler);
			task.Task.ContinueWith((_) => {
				lock (_padlock)
				{
					Debug?.Invoke(LogLevel.debug, $"removing task {taskId} from internal register");
					_tasksById.Remove(taskId);
				}
			});
			_tasksById.Add(taskId, task);
			return task;
    }

    /// <summary>
    /// Order matters: a running download is returned before the cache is checked, so its partly
    /// written item is never served as finished.
    /// </summary>
    public IDownloadTask EnqueueDownload(Uri uri)
    {
      lock (_padlock)
      {
        // we have shut down, so just return an error
				if (_shutdown.IsCancellationRequested)
				{
					// After Shutdown every new request throws, even for items already cached.
					throw new TaskCanceledException();
				}

				Debug?.Invoke(LogLevel.notice, $"EnqueueDownload, URI={uri}");

				// what is our taskId?
				string taskId = uri.ToString();
				Debug?.Invoke(LogLevel.debug, $"taskId for URI {uri} is {taskId}");

				// check if we have already have this download queued. If so, return that download task;
				IDownloadTask pendingTask = GetPendingDownloadTask(taskId);
				if (pendingTask != null)
				{
					return pendingTask;
        }
        // wrap the file in an AlreadyCachedDownloadTask, so we always have a consistent interface
        // for callers
        var alreadyCachedDownloadTask = GetAlreadyCachedDownloadTask(taskId);
        if (alreadyCachedDownloadTask != null)
				{
          return alreadyCachedDownloadTask;
        }

				return CreateNewUriDownloadTask(taskId, uri);
      }
    }

		public IDownloadTask EnqueueDownload(string assetUuid, Func<AssetInfo, bool> selector = null)
		{
			lock (_padlock)
			{
				// we have shut down, so just return an error
				if (_shutdown.IsCancellationRequested)
				{
					throw new TaskCanceledException();
				}

				Debug?.Invoke(LogLevel.notice, $"EnqueueDownload, assetUuid={assetUuid}");

				// what is our taskId?
				string taskId = $"reachasset://{assetUuid}";
				Debug?.Invoke(LogLevel.debug, $"taskId for assetUuid {assetUuid} is {taskId}");

				// check if we have already have this download queued. If so, return that download task;
				IDownloadTask pendingTask = GetPendingDownloadTask(taskId);
				if (pendingTask != null)
				{
					return pendingTask;
        }
        // wrap the file in an AlreadyCachedDownloadTask, so we always have a consistent interface
        // for callers
        var alreadyCachedDownloadTask = GetAlreadyCachedDownloadTask(taskId);
        if (alreadyCachedDownloadTask != null)
				{
          return alreadyCachedDownloadTask;
        }

        // The selector only matters for a new download; a pending or cached result for the same
        // asset is returned whatever selector was passed.
        return CreateNewAssetDownloadTask(taskId, assetUuid, selector);
      }
    }

    /// <summary>
    /// Reads the cache directly, ignoring any running download; a cache miss is left to the cache's
    /// own exception.
    /// </summary>
    public CacheItem GetCachedDownload(string assetUuid)
    {
      Debug?.Invoke(LogLevel.notice, $"GetCachedDownload, assetUuid={assetUuid}");
      string taskId = $"reachasset://{assetUuid}";
      return this.LocalCache.GetItem(taskId);
    }

    public CacheItem GetCachedDownload(Uri uri)
    {
			Debug?.Invoke(LogLevel.notice, $"GetCachedDownload, URI={uri}");
			string taskId = uri.ToString();
			return this.LocalCache.GetItem(taskId);
    }

    /// <summary>
    /// Cancels the shared token, stopping running downloads and refusing new requests; it cannot be
    /// undone for this instance.
    /// </summary>
    public void Shutdown()
    {
			_shutdown.Cancel();
    }
  }
}
