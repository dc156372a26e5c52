// Stand-in for CefSharp's ResourceHandler, Handler.ResourceRequestHandler and
// ResponseFilter.StreamResponseFilter: a handler that answers from a stream, the base of a
// resource request handler, and a filter that copies the response body into a stream.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using CefSharp.Callback;

namespace CefSharp
{
    public class ResourceHandler : IResourceHandler
    {
        public ResourceHandler(string mimeType, Stream stream, bool autoDisposeStream = false)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));
            MimeType = mimeType;
            Stream = stream;
            AutoDisposeStream = autoDisposeStream;
        }

        public Stream Stream { get; set; }
        public string MimeType { get; set; }
        public int StatusCode { get; set; } = 200;
        public string StatusText { get; set; } = "OK";
        public NameValueCollection Headers { get; } = new NameValueCollection();
        public bool AutoDisposeStream { get; set; }

        public static ResourceHandler FromStream(Stream stream, string mimeType = "text/html", bool autoDisposeStream = false)
            => new ResourceHandler(mimeType, stream, autoDisposeStream);

        public static ResourceHandler FromString(string text, Encoding encoding = null, bool includePreamble = true, string mimeType = "text/plain")
        {
            encoding = encoding ?? Encoding.UTF8;
            var body = encoding.GetBytes(text ?? "");
            var preamble = includePreamble ? encoding.GetPreamble() : new byte[0];
            var bytes = new byte[preamble.Length + body.Length];
            preamble.CopyTo(bytes, 0);
            body.CopyTo(bytes, preamble.Length);
            return new ResourceHandler(mimeType, new MemoryStream(bytes), true);
        }

        public static ResourceHandler ForErrorMessage(string html, HttpStatusCode statusCode)
        {
            var handler = FromString(html, Encoding.UTF8, false, "text/html");
            handler.StatusCode = (int)statusCode;
            handler.StatusText = statusCode.ToString();
            return handler;
        }

        bool IResourceHandler.Open(IRequest request, out bool handleRequest, ICallback callback)
        {
            handleRequest = true;
            callback?.Dispose();
            return true;
        }

        void IResourceHandler.GetResponseHeaders(IResponse response, out long responseLength, out string redirectUrl)
        {
            redirectUrl = null;
            response.MimeType = MimeType;
            response.StatusCode = StatusCode;
            response.StatusText = StatusText;
            response.Headers = new NameValueCollection(Headers);
            responseLength = Stream.CanSeek ? Stream.Length - Stream.Position : -1;
        }

        bool IResourceHandler.Skip(long bytesToSkip, out long bytesSkipped, IResourceSkipCallback callback)
        {
            if (!Stream.CanSeek)
            {
                bytesSkipped = -2;
                return false;
            }
            var start = Stream.Position;
            bytesSkipped = Stream.Seek(bytesToSkip, SeekOrigin.Current) - start;
            return true;
        }

        bool IResourceHandler.Read(Stream dataOut, out int bytesRead, IResourceReadCallback callback)
        {
            callback?.Dispose();
            var buffer = new byte[dataOut.Length];
            bytesRead = Stream.Read(buffer, 0, buffer.Length);
            dataOut.Write(buffer, 0, bytesRead);
            return bytesRead > 0;
        }

        void IResourceHandler.Cancel()
        {
        }

        bool IResourceHandler.ProcessRequest(IRequest request, ICallback callback) => false;

        bool IResourceHandler.ReadResponse(Stream dataOut, out int bytesRead, ICallback callback)
        {
            bytesRead = 0;
            return false;
        }

        public void Dispose()
        {
            if (AutoDisposeStream)
                Stream?.Dispose();
        }
    }
}

namespace CefSharp.Handler
{
    /// <summary>
    /// Forwards only the three calls the interface here declares. CefSharp's class also has virtual
    /// methods such as OnBeforeResourceLoad and OnResourceRedirect, which do not exist here.
    /// </summary>
    public class ResourceRequestHandler : IResourceRequestHandler
    {
        protected virtual IResourceHandler GetResourceHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request) => null;

        protected virtual IResponseFilter GetResourceResponseFilter(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response) => null;

        protected virtual void OnResourceLoadComplete(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength)
        {
        }

        protected virtual void Dispose()
        {
        }

        IResourceHandler IResourceRequestHandler.GetResourceHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request)
            => GetResourceHandler(chromiumWebBrowser, browser, frame, request);

        IResponseFilter IResourceRequestHandler.GetResourceResponseFilter(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response)
            => GetResourceResponseFilter(chromiumWebBrowser, browser, frame, request, response);

        void IResourceRequestHandler.OnResourceLoadComplete(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength)
            => OnResourceLoadComplete(chromiumWebBrowser, browser, frame, request, response, status, receivedContentLength);

        void IDisposable.Dispose() => Dispose();
    }
}

namespace CefSharp.ResponseFilter
{
    public class StreamResponseFilter : IResponseFilter
    {
        private readonly Stream _stream;

        public StreamResponseFilter(Stream stream)
        {
            _stream = stream;
        }

        bool IResponseFilter.InitFilter() => true;

        FilterStatus IResponseFilter.Filter(Stream dataIn, out long dataInRead, Stream dataOut, out long dataOutWritten)
        {
            if (dataIn == null)
            {
                dataInRead = 0;
                dataOutWritten = 0;
                return FilterStatus.Done;
            }

            // as much as fits into dataOut passes through and is kept; the rest comes in the next call
            var count = (int)Math.Min(dataIn.Length, dataOut.Length);
            var buffer = new byte[count];
            var read = dataIn.Read(buffer, 0, count);
            dataOut.Write(buffer, 0, read);
            _stream.Write(buffer, 0, read);
            dataInRead = read;
            dataOutWritten = read;
            return read < dataIn.Length ? FilterStatus.NeedMoreData : FilterStatus.Done;
        }

        public void Dispose()
        {
        }
    }
}
