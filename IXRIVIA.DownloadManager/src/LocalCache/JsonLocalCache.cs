/*
 * Keeps a file cache on disk where each item gets its own folder under a root path, named by the
 * Sha256Hash of the item id and holding a manifest.json with the serialized CacheItem beside the
 * stored file. CreateItem streams content into a temporary .rdsdownload file through a
 * caller-supplied function, then moves it to its final name and writes the manifest.
 * UpdateCacheManifest rewrites a manifest through a .tmp file. GetItem and Repair delete files or
 * folders whose manifests cannot be read, while GetItems only logs and skips them. Every
 * filesystem step locks on the instance, but caller callbacks are awaited outside that lock.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.IO;
using MimeTypes;
using System.Net.Http;
using IXRIVIA.DownloadManager.Extensions.Internal;

namespace IXRIVIA.DownloadManager.LocalCache
{
  /// <summary>
  /// Persisted as JSON in each folder's manifest.json; Id is hashed to locate the folder, and
  /// RealFilename names the stored file inside it.
  /// </summary>
  public class CacheItem
  {
    [JsonProperty]
    public string Id { get; set; }

    [JsonProperty]
    public string SourceUri { get; set; }

    [JsonProperty]
    public string Mimetype { get; set; }

    [JsonProperty]
    public DateTime LastAccessed { get; set; }

    [JsonProperty]
    public string Filename { get; set; }

    [JsonProperty]
    public string RealFilename { get; set; }

    [JsonProperty]
    public string AssetId { get; set; }

    [JsonProperty]
    public long ContentLength { get; set; }
  }

  public class JsonLocalCache : ILocalCache
  {
    private readonly string _storageRootPath;
    /// <summary>
    /// Optional logger; every call goes through ?. so passing null simply turns logging off.
    /// </summary>
    private readonly DebugLogDelegate _debug;

    public JsonLocalCache(string storageRootPath, DebugLogDelegate debug = null)
    {
      _storageRootPath = storageRootPath;
      _debug = debug;
    }

    /// <summary>
    /// Contains no await, so it finishes synchronously; that is why the .Wait() callers below do
    /// not block on any real asynchronous work. CreateDirectory does nothing if the root already
    /// exists.
    /// </summary>
    private async Task Initialize()
    {
      Directory.CreateDirectory(_storageRootPath);
    }

    /// <summary>
    /// The folder comes from id, but the persisted manifest is whatever createFunc returns, and
    /// later lookups such as DeleteItem(CacheItem) hash result.Id. Such a lookup finds this folder
    /// only if result.Id equals id.
    /// </summary>
    public async Task<CacheItem> CreateItem(string id, Func<Stream, Task<CacheItem>> createFunc)
    {
      await Initialize();
      // A fresh GUID gives each attempt its own temp name, so FileMode.CreateNew below does not
      // hit an existing file.
      var tempId = Guid.NewGuid();

      var assetIdHash = id.Sha256Hash();
      var assetFolderPath = Path.Combine(_storageRootPath, assetIdHash);
      var manifestPath = Path.Combine(assetFolderPath, "manifest.json");
      var assetTempPath = Path.Combine(assetFolderPath, $"{tempId}.rdsdownload");

      lock (this)
      {
        if (!Directory.Exists(assetFolderPath))
        {
          _debug?.Invoke(LogLevel.notice, $"creating folder for asset {id}; path={assetFolderPath}");
          Directory.CreateDirectory(assetFolderPath);
        }

        _debug?.Invoke(LogLevel.notice, $"creating temporary file for asset id={id}; path={assetTempPath}");

        // Leftover temp files from earlier attempts are removed before this attempt's file is
        // created, so its own file is never in the list.
        foreach (var previousTempFile in Directory.GetFiles(assetFolderPath, "*.rdsdownload"))
        {
          try
          {
            _debug?.Invoke(LogLevel.notice, $"attempting to deleting previous temp file; path={previousTempFile}");
            File.Delete(previousTempFile);
          }
          catch (Exception e)
          {
            _debug?.Invoke(LogLevel.warning, $"failed to delete previous temp file; path={assetTempPath}, reason={e.Message}");
          }
        }
      }

      try
      {
        CacheItem result;
        // The stream is disposed before the lock block, so the file is closed by the time
        // File.Move renames it.
        using (var stream = File.Open(assetTempPath, FileMode.CreateNew))
        {
          _debug?.Invoke(LogLevel.debug, $"beginning download of asset {id} to local path {assetTempPath}");
          // Awaited outside the lock so a long download does not hold up other cache operations.
          result = await createFunc.Invoke(stream);
        }

        lock (this)
        {
          _debug?.Invoke(LogLevel.debug, $"download is complete for asset {id}; received {result.ContentLength} byte(s)");

          // The old manifest is removed before the file is swapped, so a failure partway leaves a
          // folder without a manifest, which GetItem reports as missing.
          if (File.Exists(manifestPath))
          {
            _debug?.Invoke(LogLevel.warning, $"deleting existing manifest file {manifestPath}");
            File.Delete(manifestPath);
          }

          var extension = Path.GetExtension(result.Filename);

          // Keeps the name's own extension when it is known to MimeTypeMap. For example, Filename
          // "report.pdf" gives ".pdf". Filename "data" (empty extension) or a null name falls back
          // to the extension mapped from Mimetype, so "image/png" would give ".png".
          extension = !string.IsNullOrEmpty(extension) && MimeTypeMap.TryGetMimeType(result.Filename, out var mimetype)
            ? extension
            : MimeTypeMap.GetExtension(result.Mimetype, true);

          result.RealFilename = $"asset{extension}";

          string assetPath = Path.Combine(assetFolderPath, result.RealFilename);

          if (File.Exists(assetPath))
          {
            _debug?.Invoke(LogLevel.warning, $"deleting existing asset file {assetPath}");
            File.Delete(assetPath);
          }

          _debug?.Invoke(LogLevel.debug, $"moving temp file {assetTempPath} to {assetPath}");
          // File.Move throws if the target exists, hence the deletion just above.
          File.Move(assetTempPath, assetPath);

          string content = JsonConvert.SerializeObject(result);

          _debug?.Invoke(LogLevel.debug, $"writing manifest file {manifestPath}; content={content}");
          File.WriteAllText(manifestPath, content);
          return result;
        }
      }
      catch (Exception e)
      {
        _debug?.Invoke(LogLevel.warning, $"failed to cache asset {id}; reason={e.Message}");

        try
        {
          File.Delete(assetTempPath);
        }
        catch (Exception deleteException)
        {
          _debug?.Invoke(LogLevel.warning, $"failed to delete temporary asset file {assetTempPath}; reason={deleteException.Message}");
        }

        throw;
      }
    }

    public Task DeleteItem(CacheItem item)
    {
      return DeleteItem(item.Id);
    }

    /// <summary>
    /// Deletes the item's whole folder recursively; a folder that does not exist counts as already
    /// deleted.
    /// </summary>
    public async Task DeleteItem(string id)
    {
      await Initialize();

      lock (this)
      {
        try
        {
          Directory.Delete(Path.Combine(_storageRootPath, id.Sha256Hash()), true);
        }
        catch (DirectoryNotFoundException)
        {
          return;
        }
      }
    }

    /// <summary>
    /// Runs on a background task and takes the lock once per folder, so other calls can interleave
    /// between folders. A readable manifest that passes AssertValid only loses stale temp files.
    /// Any exception in reading, parsing or validating removes the whole folder.
    /// </summary>
    public Task Repair()
    {
      return Task.Factory.StartNew(() =>
      {
        Initialize().Wait();

        var cacheItemDirectoryPaths = Directory.GetDirectories(_storageRootPath);

        foreach (var cacheItemDirectoryPath in cacheItemDirectoryPaths)
        {
          lock (this)
          {
            try
            {
              CacheItem item = JsonConvert.DeserializeObject<CacheItem>(File.ReadAllText(Path.Combine(cacheItemDirectoryPath, "manifest.json")));
              item.AssertValid(_storageRootPath);

              foreach (var tempFilePath in Directory.GetFiles(cacheItemDirectoryPath, "*.rdsdownload"))
              {
                try
                {
                  File.Delete(tempFilePath);
                }
                catch (Exception e)
                {
                  _debug?.Invoke(LogLevel.warning, $"failed to delete remnant .rdsdownload file {tempFilePath}; {e.GetType().Name}: {e.Message}");
                }
              }
            }
            catch (Exception e)
            {
              _debug?.Invoke(LogLevel.warning, $"invalid cache item at {cacheItemDirectoryPath}; {e.GetType().Name}: {e.Message}");

              try
              {
                Directory.Delete(cacheItemDirectoryPath, true);
              }
              catch (Exception deleteException)
              {
                _debug?.Invoke(LogLevel.error, $"failed to delete asset directory {cacheItemDirectoryPath}; {deleteException.GetType().Name}: {deleteException.Message}");
              }
            }
          }
        }
      });
    }

    /// <summary>
    /// This is an iterator, so Initialize and the recursive manifest search run on the first
    /// MoveNext, not when GetItems is called. Manifests that fail to parse, or parse to null, are
    /// skipped without deleting anything.
    /// </summary>
    public IEnumerable<CacheItem> GetItems()
    {
      Initialize().Wait();
      var assets = Directory.GetFiles(_storageRootPath, "manifest.json", SearchOption.AllDirectories);

      foreach (var manifestPath in assets)
      {
        CacheItem item = null;

        lock (this)
        {
          try
          {
            item = JsonConvert.DeserializeObject<CacheItem>(File.ReadAllText(manifestPath));
          }
          catch (Exception e)
          {
            _debug?.Invoke(LogLevel.error, $"failed to ready asset manifest {manifestPath}; {e.GetType().Name}: {e.Message}");
          }
        }

        if (item != null)
        {
          yield return item;
        }
      }
    }

    /// <summary>
    /// GetItem throws FileNotFoundException for an unknown id, so updateFunc never runs in that
    /// case.
    /// </summary>
    public Task<CacheItem> UpdateCacheManifest(string cacheId, Func<CacheItem, Task<CacheItem>> updateFunc)
    {
      return UpdateCacheManifest(GetItem(cacheId), updateFunc);
    }

    /// <summary>
    /// The folder is found from item.Id, not from updated.Id. If writing the .tmp file fails, the
    /// existing manifest.json is left untouched.
    /// </summary>
    public async Task<CacheItem> UpdateCacheManifest(CacheItem item, Func<CacheItem, Task<CacheItem>> updateFunc)
    {
      await Initialize();
      CacheItem updated = await updateFunc.Invoke(item);

      lock (this)
      {
        var assetIdHash = item.Id.Sha256Hash();

        string assetFolderPath = Path.Combine(_storageRootPath, assetIdHash);

        if (!Directory.Exists(assetFolderPath))
        {
          _debug?.Invoke(LogLevel.notice, $"creating folder for asset {item.Id}; path={assetFolderPath}");
          Directory.CreateDirectory(assetFolderPath);
        }

        string manifestPath = Path.Combine(assetFolderPath, "manifest.json");
        string manifestPathTemp = manifestPath + ".tmp";

        // A .tmp left by an interrupted earlier update is cleared first so WriteAllText starts
        // from an empty file.
        if (File.Exists(manifestPathTemp))
        {
          _debug?.Invoke(LogLevel.warning, $"temporary manifiest file already exists for cache item {item.Id}; deleting it");
          File.Delete(manifestPathTemp);
        }

        string content = JsonConvert.SerializeObject(updated);

        _debug?.Invoke(LogLevel.debug, $"writing temporary manifest file to {manifestPathTemp}; contents={content}");
        File.WriteAllText(manifestPathTemp, content);

        _debug?.Invoke(LogLevel.debug, $"copying temporary manifest file from {manifestPathTemp} to {manifestPath}");
        File.Copy(manifestPathTemp, manifestPath, true);

        _debug?.Invoke(LogLevel.debug, $"deleting temporary manifest file {manifestPathTemp}");
        File.Delete(manifestPathTemp);

        return updated;
      }
    }

    /// <summary>
    /// A missing manifest and a corrupt one both end in FileNotFoundException, so callers handle
    /// one error type. In the corrupt case every file directly in the folder is deleted first, but
    /// the folder itself stays.
    /// </summary>
    public CacheItem GetItem(string id)
    {
      Initialize().Wait();
      lock (this)
      {
        _debug?.Invoke(LogLevel.debug, $"LocalCache.GetItem, id={id}");

        var assetIdHash = id.Sha256Hash();
        string assetFolderPath = Path.Combine(_storageRootPath, assetIdHash);
        string manifestPath = Path.Combine(assetFolderPath, "manifest.json");

        if (!File.Exists(manifestPath))
        {
          _debug?.Invoke(LogLevel.debug, $"local cache manifest not found for asset id={id}");
          throw new FileNotFoundException("asset manifest file not found", manifestPath);
        }

        {
          // check if manifest is valid

          try
          {
            CacheItem result = JsonConvert.DeserializeObject<CacheItem>(File.ReadAllText(manifestPath));
            if (result != null)
            {
              return result;
            }
          }
          catch { }

          _debug?.Invoke(LogLevel.warning, $"manifest file was corrupt, path={manifestPath}");

          foreach (var file in Directory.GetFiles(assetFolderPath))
          {
            try
            {
              File.Delete(file);
            }
            catch (Exception e)
            {
              _debug?.Invoke(LogLevel.error, $"failed to delete file {file} while purging cache item (id={id}); reason={e.Message}");
            }
          }

          throw new FileNotFoundException("asset manifest file not found", manifestPath);
        }
      }
    }

    /// <summary>
    /// Builds the path only: it reads nothing from disk and does not check that the file exists.
    /// </summary>
    public string GetItemRealPath(CacheItem item)
    {
      return Path.Combine(_storageRootPath, item.Id.Sha256Hash(), item.RealFilename);
    }

    /// <summary>
    /// Reads the manifest to learn RealFilename; a missing folder or manifest surfaces as the file
    /// API's own exception.
    /// </summary>
    public string GetItemRealPath(string cacheId)
    {
      Initialize().Wait();

      lock (this)
      {
        var assetIdHash = cacheId.Sha256Hash();
        var result = JsonConvert.DeserializeObject<CacheItem>(File.ReadAllText(Path.Combine(_storageRootPath, assetIdHash, "manifest.json")));

        return Path.Combine(_storageRootPath, assetIdHash, result.RealFilename);
      }
    }

    /// <summary>
    /// Renaming the root under the lock frees the root path at once, and the next Initialize
    /// recreates it empty. The slow recursive delete of the renamed tree runs in the background,
    /// and the returned task completes when it ends. Move throws if a folder named root + ".tmp"
    /// already exists.
    /// </summary>
    public Task Purge()
    {
      lock (this)
      {
        if (Directory.Exists(_storageRootPath))
        {
          Directory.Move(_storageRootPath, _storageRootPath + ".tmp");

          return Task.Factory.StartNew(() =>
          {
            Directory.Delete(_storageRootPath + ".tmp", true);
          });
        }

        // With no root there is nothing to delete, so an already completed task is returned.
        return Task.FromResult(default(object));
      }
    }
  }
}
