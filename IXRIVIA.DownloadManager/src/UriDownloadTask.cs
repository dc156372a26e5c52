/*
 * A download task for a plain URI. Create uses the URI's string form as the task id, which is the
 * id the download manager looks up in its register and cache. It passes a ChunkedFileDownloader
 * for that URI to the base task.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using IXRIVIA.DownloadManager.Downloaders;
using IXRIVIA.DownloadManager.LocalCache;

namespace IXRIVIA.DownloadManager
{
  public class UriDownloadTask : BaseDownloadTask
  {
    public UriDownloadTask(
      string id,
      ChunkedFileDownloader downloader,
      ILocalCache cache,
      CancellationToken? cancellationToken,
      DebugLogDelegate debug) :
      base(id, downloader, cache, cancellationToken, debug)
    {
    }

    public static UriDownloadTask Create(Uri uri, ILocalCache cache,
      CancellationToken? cancellationToken = null, DebugLogDelegate debug = null)
    {
      return new UriDownloadTask(
        uri.ToString(),
        new ChunkedFileDownloader(uri),
        cache,
        cancellationToken,
        debug);
    }
  }
}
