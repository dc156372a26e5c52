/*
 * Stamps a cache item's manifest entry with the current UTC time as its last access and returns
 * without waiting for the manifest update.
 */
using System.Threading.Tasks;

namespace IXRIVIA.DownloadManager.LocalCache
{
    public static class CacheItemExtensions
    {
        public static void SetLastAccessedToNowAsync(this CacheItem cacheItem)
        {
            // The update function hands the item back unchanged apart from LastAccessed.
            DownloadManager.Instance.LocalCache.UpdateCacheManifest(cacheItem, item =>
            {
                item.LastAccessed = System.DateTime.UtcNow;
                return Task.FromResult(item);
            }).ContinueWith(task =>
            {
                var _ = task.IsFaulted;
            });
        }
    }
}
