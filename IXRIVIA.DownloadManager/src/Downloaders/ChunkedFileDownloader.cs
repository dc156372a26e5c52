/*
 * Downloads one HTTP resource into a caller-supplied stream. DownloadFile checks the stream and
 * sets the shared instance state (_destination, _abortCts, _metadata) that the workers read. It
 * then takes the length, final URI and range support from a HEAD request made by
 * GetDownloadMetadata. Chunk indices are handed out to ConcurrentDownloads workers, and each
 * worker calls DownloadChunk in a retry loop paced by GetRetryDelay. DownloadChunk fetches a
 * range, checks the status and length, and writes the bytes at their offset under a lock. The
 * virtual Before/After hooks run in pairs, and each Before hook's return value is passed to its
 * matching After hook.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net;
using System.Linq;
using System.Net.Http.Headers;

namespace IXRIVIA.DownloadManager.Downloaders
{
  /// <summary>
  /// Carries one chunk to OnAfterDownloadChunk. Stream belongs to the HTTP response that
  /// DownloadChunk disposes on return, so a hook must finish reading it before it returns.
  /// </summary>
  public class ChunkDownloadResult
  {
    public ChunkDownloadResult(long offset, long requestedLength, long actualLength, Stream stream)
    {
      this.Offset = offset;
      this.RequestedLength = requestedLength;
      this.ActualLength = actualLength;
      this.Stream = stream;
    }

    public long Offset { get; private set; }

    public long RequestedLength { get; private set; }

    public long ActualLength { get; private set; }

    public Stream Stream { get; private set; }
  }

  /// <summary>
  /// Splits a download into ChunkSize byte ranges fetched by ConcurrentDownloads workers, each with
  /// its own HttpClient, all writing into one seekable destination stream.
  /// </summary>
  public class ChunkedFileDownloader
  {
    /// <summary>
    /// Shared by all instances; Interlocked keeps the numbers unique even when instances are built
    /// on several threads.
    /// </summary>
    private static int _downloadCounter = 0;
    protected readonly int _downloadSerial;

    /// <summary>
    /// Sets the number of partitions, and so the number of workers and HttpClients, running at
    /// once.
    /// </summary>
    public int ConcurrentDownloads { get; set; } = 1;

    /// <summary>
    /// Used only when the server accepts byte ranges; otherwise the whole body is one chunk.
    /// </summary>
    public int ChunkSize { get; set; } = 1048576; // 1MiB

    /// <summary>
    /// Invoked once in GetDownloadMetadata and once for each worker partition.
    /// </summary>
    public delegate Task<HttpClient> AsyncHttpClientFactory();

    protected Uri _uri;
    protected Stream _destination;
    protected CancellationTokenSource _abortCts;
    protected DownloadMetadata _metadata;

    public ChunkedFileDownloader(Uri uri)
    {
      // Static counter gives each instance a distinct number for debug log prefixes.
      this._downloadSerial = Interlocked.Increment(ref _downloadCounter);
      this._uri = uri ?? throw new ArgumentNullException("uri");
    }

    public Action<String> Debug { get; set; }

    public AsyncHttpClientFactory HttpClientFactory { get; set; }

    /// <summary>
    /// Used whenever HttpClientFactory is null; adds two User-Agent product tokens to every request
    /// the client sends.
    /// </summary>
    protected static AsyncHttpClientFactory DefaultHttpClientFactory = async () =>
    {
      HttpClient client = new HttpClient();

      ProductInfoHeaderValue productUserAgent = new ProductInfoHeaderValue("IXRIVIAChunkedFileDownloader", "1.0");
      ProductInfoHeaderValue commentUserAgent = new ProductInfoHeaderValue("(+https://downloads.example)");

      client.DefaultRequestHeaders.UserAgent.Add(productUserAgent);
      client.DefaultRequestHeaders.UserAgent.Add(commentUserAgent);

      return client;
    };

    /// <summary>
    /// Runs before the HEAD request; the value it returns comes back unchanged to OnAfterDownload.
    /// </summary>
    protected virtual async Task<object> OnBeforeDownload()
    {
      return null;
    }

    /// <summary>
    /// Reached only when no chunk failed permanently.
    /// </summary>
    protected virtual async Task OnAfterDownload(FileDownloadResult result, object state)
    {
    }

    /// <summary>
    /// Whatever this returns is handed to OnAfterDownloadChunk for the same chunk.
    /// </summary>
    protected virtual async Task<object> OnBeforeDownloadChunk(long offset, long length)
    {
      return null;
    }

    /// <summary>
    /// An exception here counts as a failed attempt in DownloadFile's retry loop, and it is raised
    /// before the copy, so a short chunk is never written.
    /// </summary>
    protected virtual async Task OnAfterDownloadChunk(ChunkDownloadResult result, object state)
    {
      // A non-positive requested length skips the check, covering the single-request path when the
      // size is unknown.
      if (result.RequestedLength > 0 && result.ActualLength != result.RequestedLength)
      {
        throw new InvalidDataException($"received {result.ActualLength} byte(s), but {result.RequestedLength} byte(s) were expected");
      }
    }

    /// <summary>
    /// Needs _metadata and _abortCts from DownloadFile, and returns the number of bytes copied. The
    /// Range end is inclusive: offset 1048576 and length 1048576 send bytes=1048576-2097151.
    /// </summary>
    protected virtual async Task<long> DownloadChunk(HttpClient client, int chunkNumber, long offset, long length, bool usePartial)
    {
      var chunkState = await this.OnBeforeDownloadChunk(offset, length);

      Debug?.Invoke($"sending http request message for chunk #{chunkNumber}");
      // Uses the post-redirect URI from the HEAD response so that each chunk skips the redirect.
      var request = new HttpRequestMessage(HttpMethod.Get, this._metadata.ResolvedUri ?? this._uri);

      if (usePartial)
      {
        // "218-6700"
        request.Headers.Add("Range", $"bytes={offset}-{offset + length - 1}");
      }

      using (var response = await client.SendAsync(request, this._abortCts.Token))
      {
        Debug?.Invoke($"received http response for chunk #{chunkNumber}; StatusCode={response.StatusCode}, ReasonPhrase={response.ReasonPhrase}");

        // A server that ignores Range answers 200 with the whole body, which would corrupt the
        // file if written at the chunk offset.
        if (usePartial && response.StatusCode != HttpStatusCode.PartialContent)
        {
          throw new InvalidOperationException($"server returned invalid HTTP status for chunk #{chunkNumber}; expected {HttpStatusCode.PartialContent}, got {response.StatusCode}");
        }

        if (!usePartial && response.StatusCode != HttpStatusCode.OK)
        {
          throw new InvalidOperationException($"server returned invalid HTTP status for chunk #{chunkNumber}; expected {HttpStatusCode.OK}, got {response.StatusCode}");
        }

        Debug?.Invoke($"reading content as stream for chunk #{chunkNumber}");
        // SendAsync without a completion option buffers the whole body, so this stream has a known
        // Length and the chunk sits in memory until it is copied.
        Stream contentStream = await response.Content.ReadAsStreamAsync();
        // Stops before the copy if a caller or another worker cancelled while the body was being
        // read.
        _abortCts.Token.ThrowIfCancellationRequested();

        Debug?.Invoke($"chunk #{chunkNumber} content stream has actual length {contentStream.Length}, expected length {length}");
        await OnAfterDownloadChunk(new ChunkDownloadResult(offset, length, contentStream.Length, contentStream), chunkState);

        // Copy content to destination stream
        Debug?.Invoke($"locking destination stream for chunk #{chunkNumber}");
        // Seek and copy must happen together under the lock because all workers share one stream
        // position.
        lock (_destination)
        {
          Debug?.Invoke($"seeking position {offset} in destination stream");
          _destination.Seek(offset, SeekOrigin.Begin);
          Debug?.Invoke($"copying chunk #{chunkNumber} contents to destination stream");
          // An await is not allowed inside a lock body, so the copy is waited on synchronously and
          // the lock stays held until every byte is written.
          contentStream.CopyToAsync(_destination, 1024, _abortCts.Token).Wait();
        }

        return contentStream.Length;
      }
    }

    /// <summary>
    /// Lists each value of a multi-valued header as its own "Key: value" pair, for example
    /// "Accept-Ranges: bytes; Vary: a; Vary: b".
    /// </summary>
    protected static string HeadersToString(HttpResponseHeaders headers)
    {
      return string.Join("; ", headers.SelectMany((header) => header.Value.Select(value => header.Key + ": " + value)));
    }

    protected static string GetFilenameFromResponse(HttpResponseMessage response)
    {
      try
      {
        // Uses the URI after redirects, with query and fragment removed, so the last path segment
        // becomes the filename.
        string filename = response.RequestMessage.RequestUri.ToString();
        int i;

        if ((i = filename.LastIndexOf('?')) > -1)
        {
          filename = filename.Substring(0, i);
        }

        if ((i = filename.LastIndexOf('#')) > -1)
        {
          filename = filename.Substring(0, i);
        }

        return Path.GetFileName(filename) ?? "unknown";
      }
      catch (Exception)
      {
        return "unknown";
      }
    }

    /// <summary>
    /// Only a 200 answer is accepted. A missing Content-Length leaves -1, while several values or a
    /// non-numeric one throw InvalidMetadataException.
    /// </summary>
    protected virtual async Task<DownloadMetadata> GetDownloadMetadata()
    {
      Debug?.Invoke("creating HttpClient");
      var client = await (HttpClientFactory ?? DefaultHttpClientFactory)();

      Debug?.Invoke("sending http request message");
      var request = new HttpRequestMessage(HttpMethod.Head, this._uri);
      var response = await client.SendAsync(request, this._abortCts.Token);

      Debug?.Invoke($"received http response; StatusCode={response.StatusCode}, ReasonPhrase={response.ReasonPhrase}");
      Debug?.Invoke("headers: " + HeadersToString(response.Headers));
      Debug?.Invoke($"RequestUri: {response.RequestMessage.RequestUri}");

      if (response.StatusCode != HttpStatusCode.OK)
      {
        throw new MetadataNotFoundException(this._uri);
      }

      long contentLength = -1;

      if (response.Content.Headers.Contains("content-length"))
      {
        var values = response.Content.Headers.GetValues("content-length");

        if (values.Count() != 1)
        {
          throw new InvalidMetadataException(this._uri);
        }

        if (!long.TryParse(values.First(), out contentLength))
        {
          throw new InvalidMetadataException(this._uri);
        }
      }

      Debug?.Invoke($"source file has content length {contentLength}");

      // Range mode needs a positive length and an Accept-Ranges value of "bytes" in any letter
      // case; otherwise the file comes in one plain GET.
      return new DownloadMetadata
      {
        ContentLength = contentLength,
        Mimetype = response.Content.Headers.Contains("content-type") ? response.Content.Headers.GetValues("content-type").FirstOrDefault() : null,
        Filename = GetFilenameFromResponse(response),
        ResolvedUri = response.RequestMessage.RequestUri,
        AcceptRangesBytes = (contentLength > 0 && response.Headers.Contains("Accept-Ranges") && response.Headers.GetValues("Accept-Ranges").FirstOrDefault()?.ToLower() == "bytes")
      };
    }

    /// <summary>
    /// Each call overwrites the shared instance fields. Steps run in order: check the stream, wrap
    /// Debug, link cancellation, run OnBeforeDownload, fetch metadata, run the workers, then either
    /// rethrow the stored failure or run OnAfterDownload.
    /// </summary>
    public virtual async Task<FileMetadata> DownloadFile(Stream destination, CancellationToken? cancellationToken = default)
    {
      //required
      if (destination == null)
      {
        throw new ArgumentNullException("destination");
      }

      if (!destination.CanSeek)
      {
        throw new ArgumentException("stream must be seekable", "destination");
      }

      if (!destination.CanWrite)
      {
        throw new ArgumentException("stream must be writable", "destination");
      }

      this._destination = destination;
      Action<string> previousDebug = null;

      try
      {
        if (Debug != null)
        {
          previousDebug = Debug;
          // Wraps the logger with this download's serial; restored in finally so repeated calls
          // don't nest prefixes.
          Debug = (message) => previousDebug($"[download {_downloadSerial}]: {message}");
        }

        Debug?.Invoke($"beginning chunked download of file {this._uri}");
        // A linked source lets the caller's token and the internal Cancel both stop the workers,
        // and calling Cancel here does not cancel the caller's token.
        this._abortCts = cancellationToken.HasValue
          ? CancellationTokenSource.CreateLinkedTokenSource(new CancellationToken[] { cancellationToken.Value })
          : new CancellationTokenSource();
        Debug?.Invoke("calling OnBeforeDownload");
        object onBeforeDownloadState = await this.OnBeforeDownload();

        Debug?.Invoke("acquiring download metadata");
        this._metadata = await GetDownloadMetadata();

        // Without ranges there is one chunk of ContentLength, which may be -1 when unknown; the
        // range check in OnAfterDownloadChunk then is skipped.
        long chunkSize = this._metadata.AcceptRangesBytes ? this.ChunkSize : this._metadata.ContentLength;
        // Example: 2,500,000 bytes at 1 MiB gives ceil(2.38) = 3 chunks, the last 402,848 bytes.
        int numChunks = this._metadata.AcceptRangesBytes ? (int)Math.Ceiling((double)this._metadata.ContentLength / chunkSize) : 1;

        Debug?.Invoke($"metadata acquired; ContentLength={this._metadata.ContentLength}, NumChunks={numChunks}, AcceptRangesBytes={this._metadata.AcceptRangesBytes}");

        // Set by a worker whose retries ran out; if more than one chunk fails, the last one stored
        // is thrown.
        Exception abend = null;
        // Workers add to this concurrently through Interlocked.Add.
        long totalBytesReceived = 0;

        // Each partition loop is async, so StartNew returns Task<Task>; Unwrap makes WhenAll wait
        // for the actual downloads.
        await Task.WhenAll(Partitioner.Create(Enumerable.Range(0, numChunks).ToList(), true)
          .GetPartitions(ConcurrentDownloads)
          .Select(partition => Task.Factory.StartNew(async () =>
          {
            using (partition)
            {
              using (var client = await (HttpClientFactory ?? DefaultHttpClientFactory)())
              {
                // A load-balanced partitioner hands out indices one at a time, so a worker takes
                // the next chunk when it finishes and is never tied to a fixed block.
                while (!this._abortCts.IsCancellationRequested && partition.MoveNext())
                {
                  int chunkNumber = partition.Current;

                  // chunkNumber is widened to long before multiplying, so large files do not
                  // overflow int. Chunk 2 at 1 MiB starts at 2097152.
                  long httpRangeStart = chunkNumber * chunkSize;
                  // Trims the last chunk to what remains of the file.
                  long size = httpRangeStart + chunkSize > this._metadata.ContentLength
                    ? this._metadata.ContentLength - httpRangeStart
                    : chunkSize;

                  // Built fresh for each chunk, so every chunk gets its own retry count.
                  var retryState = new RetryPolicyState(chunkNumber, httpRangeStart, size);

                  Debug?.Invoke($"creating HttpClient for chunk #{chunkNumber}");

                  // Ends on success through break, or on cancellation; a caller's cancel drops the
                  // chunk silently, and a permanent failure ends the loop through Cancel.
                  while (!this._abortCts.Token.IsCancellationRequested)
                  {
                    try
                    {
                      Debug?.Invoke($"downloading chunk #{chunkNumber} (attempt {retryState.RetryCount}), size={size}, bytes {httpRangeStart}-{httpRangeStart + size - 1}");
                      // On a retry, DownloadChunk seeks again, so bytes written by a failed
                      // attempt are overwritten at the same offset.
                      long chunkBytesReceived = await this.DownloadChunk(client, chunkNumber, httpRangeStart, size, this._metadata.AcceptRangesBytes);
                      // Only successful attempts are counted.
                      Interlocked.Add(ref totalBytesReceived, chunkBytesReceived);
                      break;
                    }
                    catch (Exception e)
                    {
                      Debug?.Invoke($"failed to download chunk #{chunkNumber}; reason={e.Message}");
                      try
                      {
                        // GetRetryDelay throwing, or cancellation during the delay, ends retries
                        // and cancels all workers; the exception is kept as the download's
                        // failure.
                        int retryDelay = this.GetRetryDelay(retryState);
                        // The delay is computed from the count before it is increased; a count of
                        // 3 waits 3375 ms.
                        retryState.RetryCount++;
                        await Task.Delay(retryDelay, this._abortCts.Token);
                      }
                      catch (Exception retryFailure)
                      {
                        Debug?.Invoke($"permanently failed to download chunk #{chunkNumber}; will not retry");
                        this._abortCts.Cancel();
                        abend = retryFailure;
                      }
                    }
                  }
                }
              }
            }
          }).Unwrap()).ToList());

        // Cancellation by the caller alone leaves abend null, so the download then returns with
        // whatever bytes arrived.
        if (abend != null)
        {
          Debug?.Invoke($"file download failed; reason={abend.Message}");
          throw abend;
        }

        Debug?.Invoke($"download is complete, calling OnAfterDownload lifecycle hook");
        // The result reports bytes actually received, which may differ from the HEAD length when
        // that length was unknown.
        await this.OnAfterDownload(new FileDownloadResult(this._destination, totalBytesReceived, this._metadata), onBeforeDownloadState);
        Debug?.Invoke($"download was successful");

        // ContentLength here is the received total, not the metadata value.
        return new FileMetadata
        {
          SourceUri = this._uri?.ToString(),
          Mimetype = this._metadata.Mimetype,
          Filename = this._metadata.Filename,
          ContentLength = totalBytesReceived
        };
      }
      finally
      {
        // Restores the caller's logger even when the download throws.
        if (previousDebug != null)
        {
          Debug = previousDebug;
        }
      }
    }

    /// <summary>
    /// Delays grow as 1.5^n seconds: 1000, 1500, 2250 ms and so on; the seventh retry throws, so at
    /// most seven retries follow the first attempt.
    /// </summary>
    protected virtual int GetRetryDelay(RetryPolicyState retryState)
    {
      if (retryState.RetryCount == 7)
      {
        throw new Exception($"retry policy exceeded attemtping to download chunk #{retryState.ChunkNumber}");
      }

      // 1.5^6 × 1000 = 11390.625, which rounds to 11391 ms.
      return (int)Math.Round(Math.Pow(1.5, retryState.RetryCount) * 1000);
    }
  }
}
