using CefSharp;
using CefSharp.Handler;

namespace IXRIVIA
{
    /// <summary>
    /// Answers <c>resource://</c> requests, for which <see cref="CustomRequestHandler"/> disables the default
    /// handling, from the embedded resources through <see cref="ResourceCustomScheme"/>.
    /// </summary>
    internal class ResourceSchemeResourceRequestHandler : ResourceRequestHandler
    {
        private readonly ResourceCustomScheme _scheme = new ResourceCustomScheme();

        protected override IResourceHandler GetResourceHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request)
        {
            return _scheme.Create(browser, frame, "resource", request);
        }
    }
}
