/*
 * Answers browser requests on the custom file scheme by mapping the URL to a local path. The regex
 * strips either of the two accepted prefixes, and the rest is URL-decoded and has its path
 * variables expanded. GET then streams an existing, allow-listed file through
 * AcceptRangeResourceHandler, and POST writes the request body to an allow-listed file. Other
 * outcomes, including exceptions raised while resolving or writing, become error responses rather
 * than exceptions reaching CEF.
 */
using CefSharp;
using Microsoft.Extensions.Logging;
using IXRIVIA.Core;
using IXRIVIA.Helpers;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using IXRIVIA;
using IXRIVIA.CEF.Schemes;

namespace IXRIVIA.CEF.Schemes
{
    internal class FileCustomScheme : ISchemeHandlerFactory
    {
        private readonly ILogger _logger = LogManager.Factory.CreateLogger<FileCustomScheme>();
        public FileCustomScheme() { }

        private static readonly Regex _urlExtractor = new Regex(@"^(?:fs:\/\/|https:\/\/asset\.ixrivia\.local\/)(.*?)\/?$");

        public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
        {
            if (!frame.IsValid) return null; // abort action if target `frame` is not valid

            _logger.LogDebug($"frame {frame.Url} is making request " +
                $"{request.Method} {request.Url}");
            try
            {
                var match = _urlExtractor.Match(request.Url);
                if (match.Success && match.Groups.Count > 1 && match.Groups[1].Captures.Count > 0)
                {
                    var path = match.Groups[1].Captures[0].Value;

                    // Lower-casing lets "GET" and "get" reach the same branch.
                    switch (request.Method.ToLower())
                    {
                        case "get":
                            // Decoding comes before expansion, so "%20" is already a space when
                            // variables are expanded and when the result is checked against the
                            // allow list.
                            path = PathResolver.ExpandPathVariables(HttpUtility.UrlDecode(path));
                            
                            _logger.LogDebug($"request URL {request.Url} resolves locally to {path}");
                            // Existence is tested before the allow list, so a missing path gives
                            // 404 whether or not it is allow-listed.
                            if (!File.Exists(path))
                            {
                                _logger.LogDebug($"local path {path} does not exist");
                                return ResourceHandler.ForErrorMessage("Not Found", HttpStatusCode.NotFound);
                            }
                            if (!FilesystemAccess.IsFilesystemAccessAllowed(path))
                            {
                                _logger.LogWarning($"access denied (not greenlisted) for local path {path}");
                                return ResourceHandler.ForErrorMessage("Forbidden", HttpStatusCode.Forbidden);
                            }
                            _logger.LogDebug($"returning {nameof(AcceptRangeResourceHandler)} for local path {path}");
                            // The handler opens the file later and picks a full or ranged reply
                            // from the request's Range header.
                            return new AcceptRangeResourceHandler(path);
                        case "post":
                            // When CEF supplies no post data, a container is created so the
                            // element-count check below has an object to inspect.
                            if (request.PostData == null)
                                request.InitializePostData();

                            if (request.PostData?.Elements?.Count != 1)
                            {
                                _logger.LogDebug($"POST request to {nameof(FileCustomScheme)} has {request.PostData?.Elements?.Count} POST data elements when exactly 1 is required");
                                return ResourceHandler.ForErrorMessage("POST body must have exactly 1 element", HttpStatusCode.BadRequest);
                            }

                            // The single element's bytes are written whole, and there is no
                            // existence check, so File.WriteAllBytes creates the file or replaces
                            // its contents.
                            var element = request.PostData.Elements.First();
                            path = PathResolver.ExpandPathVariables(HttpUtility.UrlDecode(path));
                            _logger.LogDebug($"request URL {request.Url} resolves locally to {path}");
                            if (FilesystemAccess.IsFilesystemAccessAllowed(path))
                            {
                                _logger.LogDebug($"writing {element.Bytes.Length} byte(s) to file {path}");
                                File.WriteAllBytes(path, element.Bytes);
                                return ResourceHandler.FromString("OK", null, true, "text/html");
                            }
                            else
                            {
                                _logger.LogWarning($"access denied (not greenlisted) for local path {path}");
                                return ResourceHandler.ForErrorMessage("Forbidden", HttpStatusCode.Forbidden);
                            }
                        default:
                            _logger.LogWarning($"unsupported HTTP verb {request.Method} for FileCustomScheme URL {request.Url}");
                            return ResourceHandler.ForErrorMessage("only GET and POST allowed",
                                                               HttpStatusCode.MethodNotAllowed);
                    }
                }
                else
                {
                    _logger.LogWarning($"invalid URL `{request.Url}` format");
                    return ResourceHandler.ForErrorMessage("invalid URL `" + request.Url + "`", HttpStatusCode.BadRequest);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"failed to complete request {request.Method} {request.Url}; [{ex.GetType().Name}]: {ex.Message}");
                return ResourceHandler.ForErrorMessage("unhandled exception: " + ex.Message, HttpStatusCode.InternalServerError);
            }
        }
    }
}
