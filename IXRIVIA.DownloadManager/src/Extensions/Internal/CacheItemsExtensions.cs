/*
 * Checks a cache item read from its manifest against both its own fields and the asset file on
 * disk, throwing at the first problem it finds. AssertValid runs the single checks in a fixed
 * order. The two disk checks rebuild the asset path as root, then the SHA-256 hash of Id, then
 * RealFilename. Field problems raise FormatException, and disk problems raise
 * FileNotFoundException.
 */
using System;
using System.IO;
using IXRIVIA.DownloadManager.LocalCache;

namespace IXRIVIA.DownloadManager.Extensions.Internal
{
  internal static class CacheItemsExtensions
  {
    /// <summary>
    /// Order matters: the id check comes first because later checks hash item.Id, and the
    /// file-existence check precedes the size check, which would otherwise throw from
    /// FileInfo.Length.
    /// </summary>
    internal static void AssertValid(this CacheItem item, string rootStoragePath)
    {
      item.AssertValidId();
      item.AssertValidUri();
      // Accepts any Mimetype, null included.
      item.AssertValidMimetype();
      item.AssertValidFilename();
      item.AssertValidRealFilename(rootStoragePath);
      item.AssertValidContentLength(rootStoragePath);
    }

    internal static void AssertValidId(this CacheItem item)
    {
      if (string.IsNullOrEmpty(item.Id))
      {
        throw new FormatException("property `Id` is null or empty for cache item");
      }
    }

    internal static void AssertValidUri(this CacheItem item)
    {
      if (string.IsNullOrEmpty(item.SourceUri))
      {
        throw new FormatException("property `SourceUri` is null or empty for cache item");
      }

      // Relative URIs are rejected.
      if (!Uri.IsWellFormedUriString(item.SourceUri, UriKind.Absolute))
      {
        throw new FormatException("property `SourceUri` is not a well formed URI");
      }
    }

    internal static void AssertValidMimetype(this CacheItem item)
    {
    }

    internal static void AssertValidFilename(this CacheItem item)
    {
      if (string.IsNullOrEmpty(item.Filename))
      {
        throw new FormatException("property `Filename` is null or empty for cache item");
      }
    }

    internal static void AssertValidRealFilename(this CacheItem item, string rootStoragePath)
    {
      if (string.IsNullOrEmpty(item.RealFilename))
      {
        throw new FormatException("property `RealFilename` is null or empty for cache item");
      }

      // With root /cache, hash h and RealFilename asset.mp4, this checks /cache/h/asset.mp4.
      var filePath = Path.Combine(rootStoragePath, item.Id.Sha256Hash(), item.RealFilename);

      if (!File.Exists(filePath))
      {
        throw new FileNotFoundException($"asset {item.Id} has no physical file (path={filePath})");
      }
    }

    internal static void AssertValidContentLength(this CacheItem item, string rootStoragePath)
    {
      // Assumes RealFilename is non-empty, which AssertValidRealFilename has already ensured when
      // reached through AssertValid.
      var filePath = Path.Combine(rootStoragePath, item.Id.Sha256Hash(), item.RealFilename);
      var fileInfo = new FileInfo(filePath);

      // Sizes must match exactly. A mismatch is raised as FileNotFoundException, so handlers treat
      // it like a missing file.
      if (fileInfo.Length != item.ContentLength)
      {
        throw new FileNotFoundException($"asset {item.Id} physical file (path={filePath}) has incorrect size; expected {item.ContentLength}, got {fileInfo.Length}");
      }
    }
  }
}
