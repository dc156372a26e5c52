using CefSharp;
using Microsoft.Extensions.Logging;
using IXRIVIA.CEF.Schemes;
using IXRIVIA.DownloadManager;
using IXRIVIA.DownloadManager.LocalCache;
using IXRIVIA.Helpers;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace IXRIVIA
{
    class IXRIVIAAssetCustomScheme : ISchemeHandlerFactory
    {
        private readonly Microsoft.Extensions.Logging.ILogger _logger = LogManager.Factory.CreateLogger<IXRIVIAAssetCustomScheme>();
        private static readonly Regex _UrlExtractor = new Regex(@"^reachasset:\/\/(.*?)\/?$");
        private static readonly Regex _UriExtractor = new Regex(@"^(.*?):\/\/(.*?)\/?$");

        public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
        {
            // A request from a frame that is no longer valid gets no handler at all, not an error
            // response.
            if (!frame.IsValid)
            {
                return null;
            }

            _logger.LogDebug($"frame {frame.Url} is making request {request.Method} {request.Url}");
            try
            {
                Match match = _UrlExtractor.Match(request.Url);
                if (match.Success && match.Groups.Count > 1 && match.Groups[1].Captures.Count > 0)
                {
                    // An empty capture decodes to an empty string, which fails the inner match and
                    // ends in the 400 below. Text that is not Base64 throws and ends in the 500
                    // branch.
                    string resource = Encoding.Default.GetString(Convert.FromBase64String(HttpUtility.UrlDecode(match.Groups[1].Captures[0].Value)));
                    Match resourceMatch = _UriExtractor.Match(resource);
                    if (resourceMatch.Success && resourceMatch.Groups.Count > 2)
                    {
                        string sourceType = null;
                        string src = null;

                        if (resourceMatch.Groups[1].Captures.Count > 0)
                        {
                            sourceType = resourceMatch.Groups[1].Captures[0].Value;
                        }

                        if (resourceMatch.Groups[2].Captures.Count > 0)
                        {
                            src = resourceMatch.Groups[2].Captures[0].Value;
                        }

                        if (!string.IsNullOrEmpty(sourceType) && !string.IsNullOrEmpty(src))
                        {
                            // Lower-casing makes the type case-insensitive. Both cases return, so
                            // only other types reach the warning after the switch.
                            switch (sourceType.ToLower())
                            {
                                case "embed":
                                    {
                                        Assembly assembly = Assembly.GetExecutingAssembly();
                                        // Manifest resource names use dots, so "web/app.js"
                                        // becomes "IXRIVIA.web.app.js". The name is
                                        // case-sensitive.
                                        string path = $"IXRIVIA.{src.Replace('/', '.')}";

                                        string extension = Path.GetExtension(resource);
                                        string mimeType;
                                        if (!string.IsNullOrEmpty(extension))
                                        {
                                            mimeType = Mimetypes.GetMimeType(extension) ?? "text/html";
                                        }
                                        else
                                        {
                                            mimeType = "text/html";
                                        }

                                        _logger.LogDebug($"request URL {request.Url} resolves to resource {path} with mimetype {mimeType}");

                                        try
                                        {
                                            return ResourceHandler.FromStream(assembly.GetManifestResourceStream(path), mimeType);
                                        }
                                        catch (Exception)
                                        {
                                            _logger.LogDebug($"resource path {path} does not exist");
                                            return ResourceHandler.ForErrorMessage("Not Found", HttpStatusCode.NotFound);
                                        }
                                    }
                                case "image":
                                    // If src is not an absolute URI, such as "host/a.png", new Uri
                                    // throws here and again in the catch, so the request ends in
                                    // the outer 500, not 404.
                                    try
                                    {
                                        // Any exception while finding the cache entry, opening its
                                        // file or reading its id is treated as a cache miss by the
                                        // catch below.
                                        CacheItem cachedResource = DownloadManager.DownloadManager.Instance.GetCachedDownload(new Uri(src));
                                        Stream resourceStream = DownloadManager.DownloadManager.Instance.LocalCache.GetFileStream(cachedResource, FileAccess.ReadWrite, FileShare.ReadWrite);
                                        _logger.LogDebug($"returning resource from locally cached resource with id {cachedResource.Id}");
                                        // The last-accessed update is started but not awaited, so
                                        // the response does not wait for it.
                                        cachedResource.SetLastAccessedToNowAsync();
                                        // Passing true makes the handler dispose the file stream
                                        // when it is done. The MIME type comes from the cached
                                        // item.
                                        return ResourceHandler.FromStream(resourceStream, cachedResource.Mimetype, true);
                                    }
                                    catch (Exception)
                                    {
                                        // tell the download manager (asynchronously) to go download this resource to the local cache
                                        DownloadManager.DownloadManager.Instance.EnqueueDownload(new Uri(src));
                                        _logger.LogInformation($"resource {src} is not in local cache; enqueuing for download and returning 404");
                                        return ResourceHandler.ForErrorMessage("Not Found", HttpStatusCode.NotFound);
                                    }
                            }
                        }

                        _logger.LogWarning($"invalid source type `{sourceType}`");
                        // The echoed type is HTML-encoded before it goes into the error body, as
                        // is the URL in the 400 responses below.
                        return ResourceHandler.ForErrorMessage($"invalid source type `{HttpUtility.HtmlEncode(sourceType)}`", HttpStatusCode.BadRequest);
                    }
                    _logger.LogWarning($"invalid URL `{request.Url}` format");
                    return ResourceHandler.ForErrorMessage($"invalid URL `{HttpUtility.HtmlEncode(request.Url)}`", HttpStatusCode.BadRequest);
                }
                else
                {
                    _logger.LogWarning($"invalid URL `{request.Url}` format");
                    return ResourceHandler.ForErrorMessage($"invalid URL `{HttpUtility.HtmlEncode(request.Url)}`", HttpStatusCode.BadRequest);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from Base64 decoding, and any other exception escaping the branches,
                // end here, and the exception message is sent in the 500 body.
                _logger.LogError($"failed to complete request {request.Method} {request.Url}; [{ex.GetType().Name}]: {ex.Message}");
                return ResourceHandler.ForErrorMessage($"unhandled exception: {ex.Message}", HttpStatusCode.InternalServerError);
            }
        }
    }
}
