/*
 * Handle for one queued download, exposing its id, status, collected errors and the cache item it
 * produces; GetAwaiter lets callers await the handle directly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using IXRIVIA.DownloadManager.LocalCache;

namespace IXRIVIA.DownloadManager
{
    public interface IDownloadTask
    {
        string Id { get; }
        DownloadTaskStatus Status { get; }
        IEnumerable<Exception> Errors { get; }
        Task<CacheItem> Task { get; }
        CacheItem Item { get; }
        TaskAwaiter<CacheItem> GetAwaiter();
    }
}
