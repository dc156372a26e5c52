/*
 * Contract for a local file cache keyed by id. Items are created by a callback that writes to a
 * supplied stream. Items can also be looked up, mapped to real file paths, updated through
 * manifest callbacks, deleted, listed, purged and repaired.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace IXRIVIA.DownloadManager.LocalCache
{
    public interface ILocalCache
    {
        CacheItem GetItem(string id);

        Task<CacheItem> CreateItem(string id, Func<Stream, Task<CacheItem>> createFunc);

        Task DeleteItem(CacheItem item);

        Task DeleteItem(string id);

        string GetItemRealPath(CacheItem item);

        string GetItemRealPath(string cacheId);

        Task<CacheItem> UpdateCacheManifest(CacheItem item, Func<CacheItem, Task<CacheItem>> updateFunc);

        Task<CacheItem> UpdateCacheManifest(string id, Func<CacheItem, Task<CacheItem>> updateFunc);

        Task Purge();

        IEnumerable<CacheItem> GetItems();

        Task Repair();
    }
}
