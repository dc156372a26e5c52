using System;
using IXRIVIA.DownloadManager.Downloaders;
using System.Threading;
using System.Runtime.CompilerServices;
using IXRIVIA.DownloadManager.LocalCache;

namespace IXRIVIA.DownloadManager
{
  public class IxriviaAssetDownloadTask : BaseDownloadTask
  {
    public IxriviaAssetDownloadTask(
      string id,
      IxriviaAssetChunkedDownloader downloader,
      ILocalCache cache,
      CancellationToken? cancellationToken,
      DebugLogDelegate debug) :
      base(id, downloader, cache, cancellationToken, debug)
    {}

    /// <summary>
    /// The id must match the one DownloadManager builds for the same asset, or the dedup lookup and
    /// cache key would not line up.
    /// </summary>
    public static IxriviaAssetDownloadTask Create(string assetUuid, ILocalCache cache, 
      Func<AssetInfo, bool> selector = null, CancellationToken? cancellationToken = null, DebugLogDelegate debug = null)
    {
      return new IxriviaAssetDownloadTask(
        $"reachasset://{assetUuid}",
        new IxriviaAssetChunkedDownloader(assetUuid, selector),
        cache,
        cancellationToken,
        debug);
    }
  }
}
