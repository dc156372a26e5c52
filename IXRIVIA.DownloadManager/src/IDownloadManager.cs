/*
 * Contract for queueing downloads by URL or by asset UUID with an optional entry selector, looking
 * up cached results, and shutting down.
 */
using System;
using IXRIVIA.DownloadManager.Downloaders;
using IXRIVIA.DownloadManager.LocalCache;

namespace IXRIVIA.DownloadManager
{
    public interface IDownloadManager
    {
        ILocalCache LocalCache { get; set; }

        IDownloadTask EnqueueDownload(Uri uri);

        IDownloadTask EnqueueDownload(string assetUuid, Func<AssetInfo, bool> selector = null);

        CacheItem GetCachedDownload(Uri uri);

        CacheItem GetCachedDownload(string assetUuid);

        void Shutdown();
    }
}
