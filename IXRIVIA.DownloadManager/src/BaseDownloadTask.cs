/*
 * Runs one download into the local cache and tracks its state for callers. Start schedules
 * DownloadRoutine once and keeps the resulting task, which GetAwaiter exposes. Status moves from
 * Pending to Downloading, then to Success with Item set, or to Failure with Errors holding the
 * exception. Subclasses supply the downloader that fetches the data.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IXRIVIA.DownloadManager.Downloaders;
using System.Threading;
using System.Runtime.CompilerServices;
using IXRIVIA.DownloadManager.LocalCache;

namespace IXRIVIA.DownloadManager
{
  public abstract class BaseDownloadTask : IDownloadTask
  {
    protected ChunkedFileDownloader _downloader;
    protected CancellationToken? _cancellationToken;
    protected ILocalCache _cache;
    protected DebugLogDelegate _debug;
    protected BaseDownloadTask(
      string id,
      ChunkedFileDownloader downloader,
      ILocalCache cache,
      CancellationToken? cancellationToken,
      DebugLogDelegate debug)
    {
      _downloader = downloader;
      _cancellationToken = cancellationToken;
      _cache = cache;
      Id = id;
      _debug = debug;
      Status = DownloadTaskStatus.Pending;
    }
    protected DownloadTaskStatus _status;
    public DownloadTaskStatus Status
    {
      get
      {
        // Status is read and written under a lock on this instance, the same lock Start takes,
        // because the download thread updates it while callers poll it.
        lock (this)
          return this._status;
      }
      protected set
      {
        lock (this)
          this._status = value;
      }
    }

    public IEnumerable<Exception> Errors { get; protected set; }

    public Task<CacheItem> Task { get; protected set; }

    public CacheItem Item { get; protected set; }

    public string Id { get; protected set; }

    public TaskAwaiter<CacheItem> GetAwaiter()
    {
      return this.Task.GetAwaiter();
    }

    private async Task<CacheItem> DownloadRoutine()
    {
      try
      {
        _debug?.Invoke(LogLevel.debug, $"starting download of taskId {Id}");
				Status = DownloadTaskStatus.Downloading;

        // The cache passes a stream to this callback, which hands it to the downloader and returns
        // the item's metadata.
        var cacheItem = await _cache.CreateItem(Id, async (stream) =>
				{
          if(_debug != null)
          {
            // Sends the downloader's messages to the task's log at debug level, and only when a
            // log delegate was given.
            _downloader.Debug = (message) => 
            {
              _debug(LogLevel.debug, message);
            };
          }
          var metadata = await _downloader.DownloadFile(stream, _cancellationToken);

          return new CacheItem()
          {
            Id = Id,
            SourceUri = metadata.SourceUri,
            Mimetype = metadata.Mimetype,
            LastAccessed = DateTime.UtcNow,
            Filename = metadata.Filename,
            AssetId = Id.StartsWith("reachasset://") ? Id.Substring("reachasset://".Length) : null,
            ContentLength = metadata.ContentLength,
          };
        });

        Item = cacheItem;
				Status = DownloadTaskStatus.Success;
      
        return cacheItem;
      }
      catch (Exception ex)
      {
        this.Errors = new Exception[1]
        {
          ex
        };
				this.Status = DownloadTaskStatus.Failure;
        // Rethrowing faults the returned task, so awaiting callers get the exception as well as
        // Errors.
        throw;
      }
    }

    public Task<CacheItem> Start(TaskScheduler scheduler = null)
    {
      lock (this)
      {
        // Only the first call creates the task, and later calls return the same one. Task stays
        // null until then, so Start must run before awaiting. StartNew with an async delegate
        // yields a task of a task, and Unwrap returns the inner one, which completes when the
        // download ends.
        if (this.Task == null)
          this.Task = System.Threading.Tasks.Task.Factory.StartNew(this.DownloadRoutine, this._cancellationToken ?? CancellationToken.None, TaskCreationOptions.LongRunning, scheduler ?? TaskScheduler.Default).Unwrap();
        return this.Task;
      }
    }
  }
}
