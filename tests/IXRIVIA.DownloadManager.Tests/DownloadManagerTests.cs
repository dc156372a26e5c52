/*
 * Exercises the download manager end to end against a local API server that serves files from a
 * temporary folder. One ServerFixture is shared by every test in the class. It starts the server,
 * points the static asset base URI at it and gives the singleton DownloadManager a JSON cache, so
 * tests using DownloadManager.Instance share that cache while the others build their own cache
 * folders. Tests that need to see or change traffic build a downloader directly, install an
 * Interceptor through its HttpClientFactory, and wrap the downloader in a task they start
 * themselves; every wait is bounded by Finish.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using IXRIVIA.DownloadManager;
using IXRIVIA.DownloadManager.Downloaders;
using IXRIVIA.DownloadManager.LocalCache;
using Xunit;

namespace IXRIVIA.DownloadManager.Tests
{
  /// <summary>
  /// The cloud API stand-in on a free loopback port, serving a temporary folder, and the download
  /// manager's cache on another temporary folder.
  /// </summary>
  public class ServerFixture : IDisposable
  {
    /// <summary>
    /// A fresh GUID makes the folder unique per fixture instance, so runs don't see each other's
    /// files; everything the tests create lives below it and is removed by Dispose.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "ixdm-" + Guid.NewGuid().ToString("N"));
    public string CacheFolder => Path.Combine(Folder, "cache");
    public ApiServer.ApiServer Server { get; }

    public ServerFixture()
    {
      // Binding to port 0 lets the OS pick a free loopback port; the listener is stopped again so
      // the API server can bind that port itself.
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      int port = ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
      Server = new ApiServer.ApiServer(port, Path.Combine(Folder, "server"));
      Server.Start();
      // ApiBaseUri is static, so every asset downloader created in this process talks to this
      // server, including the ones tests construct by hand.
      IxriviaAssetChunkedDownloader.ApiBaseUri = new Uri(Server.BaseUrl);
      // Replaces the cache of the process-wide DownloadManager singleton, so items cached by one
      // test stay visible to the next test in this class.
      DownloadManager.Instance.LocalCache = new JsonLocalCache(CacheFolder);
    }

    public byte[] AddFile(string relativePath, int length)
    {
      var bytes = new byte[length];
      // Seeding with the length makes the content repeatable: two files of the same length get the
      // same bytes.
      new Random(length).NextBytes(bytes);
      var path = Path.Combine(Folder, "server", relativePath);
      // Creates any subfolders of the relative path, such as assets/<uuid>/alternate.
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllBytes(path, bytes);
      return bytes;
    }

    public void Dispose()
    {
      Server.Dispose();
      // A delete that fails with IOException is ignored, so disposing the fixture never fails the
      // run.
      try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
  }

  /// <summary>Lets a test see and change the HTTP traffic of one downloader.</summary>
  internal class Interceptor : DelegatingHandler
  {
    /// <summary>
    /// Receives each response after it arrives and may return a replacement; returning null keeps
    /// the original because of the ?? in SendAsync.
    /// </summary>
    public Func<HttpRequestMessage, HttpResponseMessage, HttpResponseMessage> OnResponse;
    /// <summary>
    /// Counts every request sent through this handler, including those whose response is later
    /// replaced; it is incremented atomically so concurrent requests are all counted.
    /// </summary>
    public int Requests;

    /// <summary>
    /// Wraps a real HttpClientHandler, so requests still reach the server. Tests create their
    /// HttpClient with disposeHandler false, so this handler outlives each client the factory hands
    /// out.
    /// </summary>
    public Interceptor() : base(new HttpClientHandler()) { }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
      Interlocked.Increment(ref Requests);
      var response = await base.SendAsync(request, cancellationToken);
      return OnResponse?.Invoke(request, response) ?? response;
    }
  }

  public class DownloadManagerTests : IClassFixture<ServerFixture>
  {
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    private readonly ServerFixture _fx;

    public DownloadManagerTests(ServerFixture fx)
    {
      _fx = fx;
    }

    /// <summary>
    /// Races the task against the 30 second Timeout, and Assert.Same fails the test if the delay
    /// wins. Awaiting task.Task afterwards yields the cached item or rethrows the task's own
    /// exception, which the failure tests assert on.
    /// </summary>
    private static async Task<CacheItem> Finish(IDownloadTask task)
    {
      var done = await Task.WhenAny(task.Task, Task.Delay(Timeout));
      Assert.Same(task.Task, done);
      return await task.Task;
    }

    [Fact]
    public async Task EnqueueDownloadByUri_CachesFileWithManifest()
    {
      // 2.5 MiB: three 1 MiB ranges.
      var bytes = _fx.AddFile("files/clip.mp4", 2621440);
      // The path after /files/ is the one given to AddFile, hence the repeated files segment.
      var uri = new Uri(_fx.Server.BaseUrl + "/files/files/clip.mp4");

      var task = DownloadManager.Instance.EnqueueDownload(uri);
      var item = await Finish(task);

      Assert.Equal(DownloadTaskStatus.Success, task.Status);
      Assert.Same(item, task.Item);
      // The cached name is expected to be asset plus the extension, not the source name clip.
      Assert.Equal("asset.mp4", item.RealFilename);
      Assert.Equal("video/mp4", item.Mimetype);
      Assert.Equal(bytes.Length, item.ContentLength);
      // The file and its manifest.json sit in the same per-item folder of the cache.
      var path = DownloadManager.Instance.LocalCache.GetItemRealPath(item);
      Assert.Equal(bytes, File.ReadAllBytes(path));
      Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(path), "manifest.json")));

      // The URI string becomes the item id, and once the item is cached, a second enqueue of the
      // same URI yields an AlreadyCachedDownloadTask.
      Assert.Equal(uri.ToString(), DownloadManager.Instance.GetCachedDownload(uri).Id);
      Assert.IsType<AlreadyCachedDownloadTask>(DownloadManager.Instance.EnqueueDownload(uri));
    }

    [Fact]
    public async Task EnqueueDownloadByAsset_ResolvesInfoAndPicksEntry()
    {
      var uuid = "5b0e4c1e-0d55-4c4e-9a43-1f6a3a6c0a01";
      // Two entries exist for one asset; without a selector the test expects the alternate entry,
      // the PNG, to be chosen.
      var alternate = _fx.AddFile($"assets/{uuid}/alternate/poster.png", 5000);
      var source = _fx.AddFile($"assets/{uuid}/source/poster.tiff", 7000);

      var item = await Finish(DownloadManager.Instance.EnqueueDownload(uuid));
      Assert.Equal(uuid, item.AssetId);
      Assert.Equal(alternate, File.ReadAllBytes(DownloadManager.Instance.LocalCache.GetItemRealPath(item)));
      Assert.Equal(item.Id, DownloadManager.Instance.GetCachedDownload(uuid).Id);

      // A selector chooses another entry; a fresh task so the cached result is not reused.
      var cache = new JsonLocalCache(Path.Combine(_fx.Folder, "cache-selector"));
      // The selector receives each entry's info and picks by Kind.
      var task = IxriviaAssetDownloadTask.Create(uuid, cache, info => info.Kind == "source");
      task.Start();
      var picked = await Finish(task);
      Assert.Equal(source, File.ReadAllBytes(cache.GetItemRealPath(picked)));
    }

    [Fact]
    public async Task ChecksumMismatch_FailsAndLeavesNothingCached()
    {
      var uuid = "5b0e4c1e-0d55-4c4e-9a43-1f6a3a6c0a02";
      _fx.AddFile($"assets/{uuid}/alternate/clip.webm", 4000);
      var downloader = new IxriviaAssetChunkedDownloader(uuid);
      var interceptor = new Interceptor
      {
        // The CDN serves other bytes of the same length than the info described.
        OnResponse = (request, response) =>
        {
          // The file is overwritten as soon as the info response passes. The info therefore
          // describes the random bytes, while the later download gets 4000 zero bytes.
          if (request.RequestUri.AbsolutePath.StartsWith("/cdn/asset/info"))
          {
            File.WriteAllBytes(Path.Combine(_fx.Folder, "server", $"assets/{uuid}/alternate/clip.webm"), new byte[4000]);
          }
          return response;
        }
      };
      downloader.HttpClientFactory = async () => new HttpClient(interceptor, false);
      var cache = new JsonLocalCache(Path.Combine(_fx.Folder, "cache-mismatch"));
      // Built by hand so that the intercepted downloader and a separate cache are used instead of
      // the manager's.
      var task = new IxriviaAssetDownloadTask($"reachasset://{uuid}", downloader, cache, null, null);
      task.Start();

      // The hash check must fail the task with InvalidDataException and record it as the only
      // error. It must also leave neither an item nor any stray file in the cache folder.
      var e = await Assert.ThrowsAsync<InvalidDataException>(() => task.Task);
      Assert.Contains("does not match expected hash", e.Message);
      Assert.Equal(DownloadTaskStatus.Failure, task.Status);
      Assert.IsType<InvalidDataException>(task.Errors.Single());
      Assert.Empty(cache.GetItems());
      Assert.Empty(Directory.GetFiles(Path.Combine(_fx.Folder, "cache-mismatch"), "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task Missing_FileOrAsset_FailsTheTask()
    {
      // A missing file is expected to surface as MetadataNotFoundException, and GetCachedDownload
      // throws FileNotFoundException for a URI that never got cached.
      var uri = new Uri(_fx.Server.BaseUrl + "/files/files/missing.bin");
      var task = DownloadManager.Instance.EnqueueDownload(uri);
      await Assert.ThrowsAsync<MetadataNotFoundException>(() => Finish(task));
      Assert.Equal(DownloadTaskStatus.Failure, task.Status);
      Assert.Throws<FileNotFoundException>(() => DownloadManager.Instance.GetCachedDownload(uri));

      // An unknown asset id is expected to fail at the HTTP level with HttpRequestException.
      var assetTask = DownloadManager.Instance.EnqueueDownload("5b0e4c1e-0d55-4c4e-9a43-1f6a3a6c0aff");
      await Assert.ThrowsAsync<HttpRequestException>(() => Finish(assetTask));
      Assert.Equal(DownloadTaskStatus.Failure, assetTask.Status);
    }

    [Fact]
    public async Task HeadWithoutContentType_CachesWithoutMimetype()
    {
      var bytes = _fx.AddFile("files/notes.txt", 3000);
      var downloader = new ChunkedFileDownloader(new Uri(_fx.Server.BaseUrl + "/files/files/notes.txt"));
      var interceptor = new Interceptor
      {
        OnResponse = (request, response) =>
        {
          // Clearing Content-Type only on HEAD responses leaves the range responses untouched.
          if (request.Method == HttpMethod.Head) response.Content.Headers.ContentType = null;
          return response;
        }
      };
      downloader.HttpClientFactory = async () => new HttpClient(interceptor, false);
      var cache = new JsonLocalCache(Path.Combine(_fx.Folder, "cache-untyped"));
      var task = new UriDownloadTask("untyped", downloader, cache, null, null);
      task.Start();

      var item = await Finish(task);
      Assert.Null(item.Mimetype);
      // Mimetype stays null, yet the name is still expected to end in .txt.
      Assert.Equal("asset.txt", item.RealFilename);
      Assert.Equal(bytes, File.ReadAllBytes(cache.GetItemRealPath(item)));
    }

    [Fact]
    public async Task FailedChunk_IsRetried()
    {
      var bytes = _fx.AddFile("files/retry.bin", 3000);
      // A ChunkSize of 1000 splits 3000 bytes into the ranges 0-999, 1000-1999 and 2000-2999.
      var downloader = new ChunkedFileDownloader(new Uri(_fx.Server.BaseUrl + "/files/files/retry.bin")) { ChunkSize = 1000 };
      int failed = 0;
      // Interlocked.Exchange returns 0 only for the first matching request and then leaves the
      // flag at 1, so exactly one range fails; the fabricated 500 response carries its
      // RequestMessage like a real one.
      var interceptor = new Interceptor
      {
        // The second range fails once with a server error.
        OnResponse = (request, response) =>
          request.Headers.Range?.ToString() == "bytes=1000-1999" && Interlocked.Exchange(ref failed, 1) == 0
            ? new HttpResponseMessage(HttpStatusCode.InternalServerError) { RequestMessage = request }
            : response
      };
      downloader.HttpClientFactory = async () => new HttpClient(interceptor, false);

      using (var destination = new MemoryStream())
      {
        // DownloadFile writes straight into a MemoryStream, with no task or cache involved; the
        // result must still match byte for byte despite the failed chunk.
        var metadata = await downloader.DownloadFile(destination);
        Assert.Equal(bytes, destination.ToArray());
        Assert.Equal(3000, metadata.ContentLength);
      }
      // HEAD, three ranges, one retry.
      Assert.Equal(5, interceptor.Requests);
    }

    [Fact]
    public async Task LocalCache_ListsDeletesRepairsAndPurges()
    {
      var root = Path.Combine(_fx.Folder, "cache-ops");
      var cache = new JsonLocalCache(root);
      // Each item gets a three-byte file and a matching ContentLength of 3, against which Repair
      // checks the file.
      Func<string, Task<CacheItem>> add = id => cache.CreateItem(id, async stream =>
      {
        stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
        return new CacheItem { Id = id, SourceUri = "http://127.0.0.1/" + id, Mimetype = "text/plain", Filename = id + ".txt", ContentLength = 3 };
      });
      await add("a");
      await add("b");
      await add("c");
      // The order of GetItems isn't relied on, hence the sort.
      Assert.Equal(new[] { "a", "b", "c" }, cache.GetItems().Select(i => i.Id).OrderBy(i => i));

      await cache.DeleteItem("a");
      // Deleting an id that was never cached must not throw.
      await cache.DeleteItem("never-cached");
      Assert.Throws<FileNotFoundException>(() => cache.GetItem("a"));

      // Repair drops an item whose file has the wrong size and keeps the sound one.
      File.WriteAllBytes(cache.GetItemRealPath("b"), new byte[] { 1 });
      // After b's file shrinks to one byte against its recorded 3, Repair is expected to drop b; a
      // was already deleted, which leaves only c.
      await cache.Repair();
      Assert.Equal(new[] { "c" }, cache.GetItems().Select(i => i.Id));

      // A corrupt manifest reads as missing.
      File.WriteAllText(Path.Combine(root, "c".Sha256Hash(), "manifest.json"), "{");
      // The manifest of c sits in a folder named by the id's SHA-256 hash, and the line above
      // overwrote it with an unparsable brace.
      Assert.Throws<FileNotFoundException>(() => cache.GetItem("c"));

      // Purge empties the cache even with c's broken manifest still in place.
      await cache.Purge();
      Assert.Empty(cache.GetItems());
    }
  }
}
