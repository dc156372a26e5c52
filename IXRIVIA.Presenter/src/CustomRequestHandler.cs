using System;
using System.Collections.Generic;
using CefSharp;
using CefSharp.Handler;
using CefSharp.ResponseFilter;
using Microsoft.Extensions.Logging;
using IXRIVIA.CEF;
using IXRIVIA.DigitalSignage;
using IXRIVIA.DigitalSignage.Configuration;
using IXRIVIA.Helpers;

namespace IXRIVIA
{
    /// <summary>
    /// Implements IRequestHandler explicitly, so its members are reachable only through the
    /// interface, which is how CEF calls them.
    /// </summary>
    public class CustomRequestHandler : IRequestHandler
    {
        private readonly ILogger _logger = LogManager.Factory.CreateLogger<CustomRequestHandler>();
        /// <summary>
        /// Thumbprints whose raw certificate data has already been written at Debug level. It is
        /// never cleared, so each certificate is dumped at most once per process, and the lock
        /// stops two concurrent callbacks from both adding and dumping the same thumbprint.
        /// </summary>
        private readonly HashSet<string> _loggedCerts = new HashSet<string>();
        private readonly Lazy<ResourceSchemeResourceRequestHandler> _resourceSchemeResourceRequestHandler = new Lazy<ResourceSchemeResourceRequestHandler>();

        bool IRequestHandler.OnOpenUrlFromTab(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture)
        {
            // False keeps CEF's default handling for URLs opened from a tab.
            return false;
        }

        bool IRequestHandler.OnCertificateError(IWebBrowser browserControl, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
        {
            // The using block disposes the callback on every path, after it has been answered.
            using (callback)
            {
                // certificate errors are refused; the details are logged for environments that don't have proper certificates installed
                _logger.LogInformation($"refusing certificate error for request URL {requestUrl}; errorCode={errorCode}, certStatus={sslInfo.CertStatus}, certThumbprint={sslInfo.X509Certificate?.Thumbprint}");

                if (_logger.IsEnabled(LogLevel.Debug) && sslInfo.X509Certificate != null)
                {
                    // we only want to log a particular certificate once, then refrain, throughout the lifetime of the application, otherwise the logs too quickly become huge
                    lock (_loggedCerts)
                    {
                        if (!_loggedCerts.Contains(sslInfo.X509Certificate.Thumbprint))
                        {
                            _loggedCerts.Add(sslInfo.X509Certificate.Thumbprint);
                            _logger.LogDebug("certificate " + sslInfo.X509Certificate.Thumbprint + " raw data: " + sslInfo.X509Certificate.RawData.ByteArrayToString());
                        }
                    }
                }

                // Continue(false) cancels the request; the IsDisposed check avoids calling into a
                // callback that has already been disposed.
                if (!callback.IsDisposed)
                {
                    callback.Continue(false);
                }

                // True tells CEF that the callback decides the outcome, which has just been set to
                // refuse.
                return true;
            }
        }

        bool IRequestHandler.GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
        {
            _logger.LogInformation($"GetAuthCredentials; originUrl={originUrl}, isProxy={isProxy}, host={host}, port={port}, realm={realm}, scheme={scheme}");
            // Answers every challenge straight away through the callback, with no prompt;
            // returning true tells CEF to wait for that callback instead of cancelling.
            callback.Continue("", "");
            return true;
        }

        void IRequestHandler.OnRenderProcessTerminated(IWebBrowser browserControl, IBrowser browser, CefTerminationStatus status)
        {
            try
            {
                var url = browser.MainFrame.Url;
            }
            catch
            {
            }

            _logger.LogError($"CEF render process terminated unexpectedly; status={status}");
        }

        void IRequestHandler.OnRenderViewReady(IWebBrowser browserControl, IBrowser browser)
        {
            _logger.LogInformation("CEF render view ready");
        }

        bool IRequestHandler.OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect)
        {
            _logger.LogInformation($"browser is navigating from {frame.Url} to {request.Url}; userGesture={userGesture}, isRedirect={isRedirect}");
            return false;
        }

        bool IRequestHandler.OnSelectClientCertificate(IWebBrowser chromiumWebBrowser, IBrowser browser, bool isProxy, string host, int port, System.Security.Cryptography.X509Certificates.X509Certificate2Collection certificates, ISelectClientCertificateCallback callback)
        {
            _logger.LogWarning($"client certificate requested but will be denied; isProxy={isProxy}, host={host}, port={port}");
            // The callback is released without selecting a certificate, and false hands the
            // decision back to CEF.
            callback.Dispose();
            return false;
        }

        void IRequestHandler.OnDocumentAvailableInMainFrame(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            _logger.LogInformation("document available in main frame");
        }

        IResourceRequestHandler IRequestHandler.GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug($"GetResourceRequestHandler; method={request.Method}, url={request.Url}, isNavigation={isNavigation}, isDownload={isDownload}, requestInitiator={requestInitiator}");
            }

            // A new handler is created per request because each one buffers its own response body.
            if (request.Url.StartsWith(RuntimeConfiguration.Instance.ApiBaseUrl + "/signage/configuration") && request.Method == "GET")
            {
                _logger.LogInformation("spying GET /signage/configuration request");
                return new SpyConfigurationResourceRequestHandler();
            }

            if (request.Url.StartsWith("resource://"))
            {
                // Turns off CEF's own loading for the custom scheme so that the shared handler
                // serves it.
                disableDefaultHandling = true;
                return _resourceSchemeResourceRequestHandler.Value;
            }

            _logger.LogDebug("using default handling for " + request.Method + " " + request.Url);
            // Null leaves the request to CEF's default handling.
            return null;
        }
    }

    internal class SpyConfigurationResourceRequestHandler : ResourceRequestHandler
    {
        /// <summary>
        /// Receives this request's response body as it arrives; owned by the handler and disposed
        /// with it.
        /// </summary>
        private readonly System.IO.MemoryStream _memoryStream = new System.IO.MemoryStream();

        protected override void Dispose()
        {
            _memoryStream.Dispose();
            base.Dispose();
        }

        protected override IResponseFilter GetResourceResponseFilter(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response)
        {
            // StreamResponseFilter writes the body into the memory stream while passing it on to
            // the page.
            return new StreamResponseFilter(_memoryStream);
        }

        protected override void OnResourceLoadComplete(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength)
        {
            // ToArray copies the whole buffer, whatever the current stream position.
            var bytes = _memoryStream.ToArray();
            NamedValueCache.Instance.SetValue("signage_configuration", System.Text.Encoding.UTF8.GetString(bytes), true);
        }
    }
}
