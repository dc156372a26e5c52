using CefSharp;
using Microsoft.Extensions.Logging;
using System;
using IXRIVIA.CEF.Schemes;
using IXRIVIA.Helpers;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;

namespace IXRIVIA
{
    internal class ResourceCustomScheme : ISchemeHandlerFactory
    {
        private readonly Microsoft.Extensions.Logging.ILogger _logger = LogManager.Factory.CreateLogger<ResourceCustomScheme>();
        private static readonly Regex _UrlExtractor = new Regex(@"^resource:\/\/(.*?)\/?$");

        public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
        {
            string framesrc = frame == null ? "<null>" : frame.IsValid ? frame.Url : "<invalid>";
            _logger.LogDebug($"frame {framesrc} is making request {request.Method} {request.Url}");
            try
            {
                var match = _UrlExtractor.Match(request.Url);
                if (match.Success && match.Groups.Count > 1 && match.Groups[1].Captures.Count > 0)
                {
                    string path = match.Groups[1].Captures[0].Value;
                    Assembly assembly = Assembly.GetExecutingAssembly();

                    // Slashes map to dots, so "css/site.css" becomes
                    // "IXRIVIA.Resources.css.site.css". Resource names are case-sensitive.
                    string resourceName = $"IXRIVIA.Resources.{path.Replace('/', '.')}";

                    var ext = Path.GetExtension(path);
                    string mimeType;
                    if (!string.IsNullOrEmpty(ext))
                    {
                        // "css/site.css" looks up ".css". Paths with no extension, or whose lookup
                        // gives null, are served as text/html.
                        mimeType = Mimetypes.GetMimeType(ext) ?? "text/html";
                    }
                    else
                    {
                        mimeType = "text/html";
                    }

                    _logger.LogDebug($"request URL {request.Url} resolves to embedded resource {resourceName} with mimetype {mimeType}");

                    try
                    {
                        // If building the handler from the resource stream throws, the request
                        // gets 404 instead of the outer 500.
                        return ResourceHandler.FromStream(assembly.GetManifestResourceStream(resourceName), mimeType);
                    }
                    catch (Exception)
                    {
                        _logger.LogDebug($"resource path {resourceName} does not exist");
                        return ResourceHandler.ForErrorMessage("Not Found", HttpStatusCode.NotFound);
                    }
                }
                else
                {
                    _logger.LogWarning($"invalid URL `{request.Url}` format");
                    // The echoed URL is HTML-encoded before it goes into the error body.
                    return ResourceHandler.ForErrorMessage($"invalid URL `{HttpUtility.HtmlEncode(request.Url)}`", HttpStatusCode.BadRequest);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"failed to complete request {request.Method} {request.Url}; [{ex.GetType().Name}]: {ex.Message}");
                return ResourceHandler.ForErrorMessage($"unhandled exception: {ex.Message}", HttpStatusCode.InternalServerError);
            }
        }
    }
}
