/*
 * Opens the file behind a cache item at the path the cache reports, with read-write access and
 * sharing by default.
 */
using System.IO;
using IXRIVIA.DownloadManager.LocalCache;

public static class ILocalCacheExtensions
{
  public static Stream GetFileStream(
    this ILocalCache cache,
    CacheItem item,
    FileAccess fileAccess = FileAccess.ReadWrite,
    FileShare fileShare = FileShare.ReadWrite)
  {
    return File.Open(cache.GetItemRealPath(item), FileMode.Open, fileAccess, fileShare);
  }
}
