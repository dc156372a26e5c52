/*
 * Downloads a content-service asset, named by UUID, through the chunked downloader base class.
 * GetDownloadMetadata asks the asset info endpoint for the asset's entries and picks one, using
 * the caller's selector or else the first entry whose kind is "alternate". It then points the
 * inherited _uri at that entry's Redirect or Path and reports the entry's length, type and name.
 * OnAfterDownload checks that the stream length equals the reported length, then hashes the whole
 * stream with SHA-256 and rejects any mismatch with the entry's hash. Both methods observe the
 * shared _abortCts token.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXRIVIA.DownloadManager.Downloaders
{
    public class IxriviaAssetChunkedDownloader : ChunkedFileDownloader
    {
        private readonly string _assetUuid;
        private readonly Func<AssetInfo, bool> _selector;

        /// <summary>
        /// Static and shared by every instance, so changing it affects all later constructor URIs
        /// and info requests.
        /// </summary>
        public static Uri ApiBaseUri { get; set; } = new Uri("https://papi.content-service.example");

        private static bool DefaultSelector(AssetInfo info) => info.Kind == "alternate";

        /// <summary>
        /// The base class receives a URI built from the UUID; GetDownloadMetadata later replaces
        /// _uri with the location it resolves.
        /// </summary>
        public IxriviaAssetChunkedDownloader(string assetUuid, Func<AssetInfo, bool> selector = null) :
            base(new Uri(ApiBaseUri, "/cdn/asset/" + assetUuid))
        {
            _assetUuid = assetUuid;
            _selector = selector;
        }

        /// <summary>
        /// Returns null when every argument is null or empty.
        /// </summary>
        string GetFirstNonEmptyString(params string[] strings)
        {
            return strings.FirstOrDefault(str => !String.IsNullOrEmpty(str));

        }
        protected override async Task<DownloadMetadata> GetDownloadMetadata()
        {
            // Uses the injected factory when one is set, otherwise the default factory.
            var httpClient = await (HttpClientFactory ?? DefaultHttpClientFactory)();

            // request the asset URL from PAPI;
            // PAPI will resolve an ARL such as
            // "asset://uuid=00bda69b-9750-45e6-80ec-e7e0dd3da44c" to a specific "asset URL" on the CDN
            var cdnRequestPath = "/cdn/asset/info/?arls[]=" + Uri.EscapeDataString($"asset://uuid={_assetUuid}");
            // cdnRequestPath begins with '/', so it resolves against the host root and any path on
            // ApiBaseUri is dropped.
            var cdnRequestUrl = new Uri(ApiBaseUri, cdnRequestPath);
            
            Debug?.Invoke($"fetching download metadata from {cdnRequestUrl}");
            var cdnResponse = await httpClient.GetAsync(cdnRequestUrl, _abortCts.Token);
            
            Debug?.Invoke($"received http response; StatusCode={cdnResponse.StatusCode}, ReasonPhrase={cdnResponse.ReasonPhrase}");
            Debug?.Invoke("headers: " + HeadersToString(cdnResponse.Headers));
            
            // Throws HttpRequestException on a non-2xx status, after the status and headers have
            // been logged.
            cdnResponse.EnsureSuccessStatusCode();

            var apiAssetInfoResponse = JsonConvert.DeserializeObject<CdnAssetInfoResponse>(
                await cdnResponse.Content.ReadAsStringAsync());

            // A null Assets list and a list with no matching entry both yield null, which the
            // check below turns into FileNotFoundException.
            var selectedAssetInfo = apiAssetInfoResponse.Assets?.FirstOrDefault(_selector ?? DefaultSelector);

            if (selectedAssetInfo == null)
                throw new FileNotFoundException("asset selector did not return a valid entry from GET /cdn/asset/info");

            Debug?.Invoke("asset metadata acquired; Redirect=" +
                          $"{selectedAssetInfo.Redirect}, Path={selectedAssetInfo.Path}, Hash={selectedAssetInfo.Hash}, Length={selectedAssetInfo.Length}");

            // assets that still exist behind the CDN have a non-empty Redirect, otherwise default to Path only as backup.

            _uri = string.IsNullOrEmpty(selectedAssetInfo.Redirect)
                ? new Uri(selectedAssetInfo.Path)
                : new Uri(selectedAssetInfo.Redirect);

            // Int64.Parse throws if Length is null or not numeric. Filename takes Name, then the
            // last segment of Redirect, then "unknown"; for example, an empty Name and a Redirect
            // ending "/a/b.bin" give "b.bin".
            return new DownloadMetadata
            {
                ContentLength = Int64.Parse(selectedAssetInfo.Length),
                Mimetype = selectedAssetInfo.Type,
                Other = selectedAssetInfo,
                ResolvedUri = _uri,
                Filename = GetFirstNonEmptyString(selectedAssetInfo.Name, Path.GetFileName(selectedAssetInfo.Redirect), "unknown"),
                AcceptRangesBytes = true
            };
        }

        protected override async Task OnAfterDownload(FileDownloadResult result, object state)
        {
            // Any difference from the reported length fails here, before hashing starts.
            if (result.Stream.Length != result.Metadata.ContentLength)
            {
                throw new InvalidDataException($"received {result.Stream.Length} byte(s) but expected {result.Metadata.ContentLength} byte(s)");
            }
            
            Debug?.Invoke("seeking file stream to 0:Begin");
            
            // Hashing must begin at the first byte, wherever the download left the stream
            // position.
            result.Stream.Seek(0, SeekOrigin.Begin);

            var hasher = new SHA256Managed();
            var buffer = new byte[4096];
            var bytesRead = 0;

            Debug?.Invoke("computing SHA256 of file stream");
            
            while ((bytesRead = result.Stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Checked once per 4096-byte block, so a long hash can be cancelled with
                // OperationCanceledException.
                _abortCts.Token.ThrowIfCancellationRequested();
                hasher.TransformBlock(buffer, 0, bytesRead, buffer, 0);
            }

            hasher.TransformFinalBlock(buffer, 0, 0);
            // Lowercase hex without dashes; for example, digest bytes AB 01 become "ab01", the
            // form compared with AssetInfo.Hash.
            var hash = BitConverter.ToString(hasher.Hash).Replace("-", string.Empty).ToLower();

            Debug?.Invoke($"downloaded file hash is {hash}");

            // Other holds the AssetInfo that GetDownloadMetadata stored in the metadata.
            var assetInfo = result.Metadata.Other as AssetInfo;
            
            // The comparison is ordinal and case-sensitive, so an expected hash in uppercase would
            // not match.
            if (assetInfo.Hash != hash)
            {
                throw new InvalidDataException($"file hash {hash} does not match expected hash {assetInfo.Hash}");
            }
        }
    }
}
