// Stand-in for CefSharp.WinForms.ChromiumWebBrowser: a plain WinForms control. A load asks the
// request handler and the registered scheme handler factories for the URL as Chromium would,
// otherwise the network, raises the load events and shows the address and the answer's status.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp.Callback;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private static int _browserIds;
        private static readonly HttpClient _http = new HttpClient();
        private readonly StubBrowser _browser;
        private readonly ScriptHost _scripts;
        private readonly SemaphoreSlim _navigation = new SemaphoreSlim(1, 1);
        private readonly string _initialAddress;
        private string _status = "";

        public ChromiumWebBrowser() : this(null)
        {
        }

        public ChromiumWebBrowser(string address)
        {
            _initialAddress = address;
            Address = address;
            _browser = new StubBrowser(this, Interlocked.Increment(ref _browserIds));
            _scripts = new ScriptHost(this);
            JavascriptObjectRepository = new JavascriptObjectRepository();
            lock (Cef.BrowserList) Cef.BrowserList.Add(this);
        }

        public string Address { get; private set; }
        public bool IsBrowserInitialized { get; private set; }
        public IRequestHandler RequestHandler { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }
        public IBrowserSettings BrowserSettings { get; set; }
        public IJavascriptObjectRepository JavascriptObjectRepository { get; }

        public event EventHandler IsBrowserInitializedChanged;
        public event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<LoadErrorEventArgs> LoadError;

        public IBrowser GetBrowser() => _browser;

        public void Load(string url) => LoadUrlAsync(url);

        public Task<LoadUrlAsyncResponse> LoadUrlAsync(string url) => Task.Run(() => Navigate(url));

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (IsBrowserInitialized)
                return;

            IsBrowserInitialized = true;
            Task.Run(() =>
            {
                IsBrowserInitializedChanged?.Invoke(this, EventArgs.Empty);
                if (!string.IsNullOrEmpty(_initialAddress))
                    Navigate(_initialAddress);
            });
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // CefSharp's control shows the page that Chromium renders. This one never draws page
            // content: it only paints the current address and the last status line, such as "200
            // OK" or "error Aborted".
            TextRenderer.DrawText(e.Graphics, $"{Address}\n{_status}", Font, ClientRectangle, Color.DimGray,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _browser.IsDisposed = true;
                _scripts.Dispose();
                lock (Cef.BrowserList) Cef.BrowserList.Remove(this);
            }
            base.Dispose(disposing);
        }

        internal Task<JavascriptResponse> EvaluateScriptAsync(string script, string scriptUrl) => _scripts.Evaluate(script, scriptUrl);

        private string FetchScript(IFrame frame, string url)
        {
            var result = Fetch(frame, new Request { Url = Cef.Canonicalize(url), Method = "GET" }, false);
            return result.ErrorCode == CefErrorCode.None && result.StatusCode < 400 ? Text(result.Body) : null;
        }

        private static string Text(byte[] body)
        {
            using (var reader = new StreamReader(new MemoryStream(body), System.Text.Encoding.UTF8, true))
                return reader.ReadToEnd();
        }

        internal void RaiseConsoleMessage(LogSeverity level, string message, string source, int line)
            => ConsoleMessage?.Invoke(this, new ConsoleMessageEventArgs(_browser, level, message, source, line));

        private LoadUrlAsyncResponse Navigate(string url)
        {
            _navigation.Wait();
            try
            {
                var frame = _browser.Frame;
                url = Cef.Canonicalize(url);
                var request = new Request { Url = url, Method = "GET" };
                LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(_browser, true));

                FetchResult result;
                if (RequestHandler?.OnBeforeBrowse(this, _browser, frame, request, false, false) == true)
                {
                    result = new FetchResult { ErrorCode = CefErrorCode.Aborted };
                }
                else
                {
                    Address = url;
                    frame.Url = url;
                    result = Fetch(frame, request, true);
                }

                if (result.ErrorCode == CefErrorCode.None)
                {
                    _status = $"{result.StatusCode} {result.StatusText}";
                    if (string.Equals(result.MimeType, "text/html", StringComparison.OrdinalIgnoreCase))
                        _scripts.LoadPage(url, Text(result.Body), src => FetchScript(frame, src)).Wait(TimeSpan.FromSeconds(30));
                    FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(_browser, frame, url, result.StatusCode));
                }
                else
                {
                    _status = $"error {result.ErrorCode}";
                    LoadError?.Invoke(this, new LoadErrorEventArgs(_browser, frame, result.ErrorCode, result.ErrorCode.ToString(), url));
                }

                LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(_browser, false));
                if (IsHandleCreated && !IsDisposed)
                    BeginInvoke(new Action(Invalidate));

                return new LoadUrlAsyncResponse(result.ErrorCode, result.StatusCode);
            }
            finally
            {
                _navigation.Release();
            }
        }

        /// <summary>
        /// One request as Chromium routes it: the request handler's resource request handler may answer it
        /// (and filter and watch it), then the scheme handler factory registered for its scheme and domain,
        /// then the network.
        /// </summary>
        internal FetchResult Fetch(IFrame frame, Request request, bool isNavigation)
        {
            var disableDefaultHandling = false;
            var resourceRequestHandler = RequestHandler?.GetResourceRequestHandler(this, _browser, frame, request, isNavigation, false, frame.Url, ref disableDefaultHandling);
            try
            {
                var response = new Response();
                var result = new FetchResult();

                var handler = resourceRequestHandler?.GetResourceHandler(this, _browser, frame, request);
                if (handler == null)
                {
                    var scheme = Cef.FindScheme(request.Url);
                    if (scheme?.SchemeHandlerFactory != null)
                        handler = scheme.SchemeHandlerFactory.Create(_browser, frame, scheme.SchemeName, request);
                }

                if (handler != null)
                {
                    try
                    {
                        result.Body = RunHandler(handler, request, response, result);
                    }
                    catch (Exception)
                    {
                        // a handler that throws fails the request, as the browser would
                        result.ErrorCode = CefErrorCode.Failed;
                    }
                }
                else if (disableDefaultHandling)
                    result.ErrorCode = CefErrorCode.Aborted;
                else if (request.Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || request.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    result.Body = FetchFromNetwork(request, response, result);
                else
                    result.ErrorCode = CefErrorCode.UnknownUrlScheme;

                result.Body = result.Body ?? new byte[0];
                if (result.ErrorCode == CefErrorCode.None)
                {
                    var filter = resourceRequestHandler?.GetResourceResponseFilter(this, _browser, frame, request, response);
                    if (filter != null && filter.InitFilter())
                        result.Body = ApplyFilter(filter, result.Body);
                }

                result.StatusCode = response.StatusCode;
                result.StatusText = response.StatusText;
                result.MimeType = response.MimeType;
                result.Headers = response.Headers;

                resourceRequestHandler?.OnResourceLoadComplete(this, _browser, frame, request, response,
                    result.ErrorCode == CefErrorCode.None ? UrlRequestStatus.Success : UrlRequestStatus.Failed, result.Body.LongLength);
                return result;
            }
            finally
            {
                resourceRequestHandler?.Dispose();
            }
        }

        private static byte[] RunHandler(IResourceHandler handler, IRequest request, Response response, FetchResult result)
        {
            using (handler)
            {
                var callback = new Callback();
                var opened = handler.Open(request, out var handleRequest, callback);
                if (!opened && !handleRequest)
                {
                    // the older interface: ProcessRequest, then ReadResponse
                    if (!handler.ProcessRequest(request, callback) || !callback.Wait())
                    {
                        result.ErrorCode = CefErrorCode.Aborted;
                        return null;
                    }
                }
                else if (!opened || (!handleRequest && !callback.Wait()))
                {
                    result.ErrorCode = CefErrorCode.Aborted;
                    return null;
                }

                // The redirect URL the handler sets is ignored, so the body is read and returned
                // as the answer. In CefSharp, a non-empty redirect URL makes Chromium follow it
                // instead.
                handler.GetResponseHeaders(response, out var length, out var redirectUrl);
                var body = new MemoryStream();
                var buffer = new byte[64 * 1024];
                while (length < 0 || body.Length < length)
                {
                    var dataOut = new MemoryStream(buffer, 0, buffer.Length, true);
                    var readCallback = new Callback();
                    bool more = opened || handleRequest
                        ? handler.Read(dataOut, out var bytesRead, readCallback)
                        : handler.ReadResponse(dataOut, out bytesRead, readCallback);
                    if (more && bytesRead == 0)
                    {
                        // the handler answers later through the callback
                        if (!readCallback.Wait())
                            break;
                        bytesRead = readCallback.BytesRead;
                        more = bytesRead > 0;
                    }
                    body.Write(buffer, 0, Math.Max(bytesRead, 0));
                    if (!more)
                        break;
                }
                return body.ToArray();
            }
        }

        private static byte[] FetchFromNetwork(Request request, Response response, FetchResult result)
        {
            try
            {
                var message = new HttpRequestMessage(new HttpMethod(request.Method), request.Url);
                var body = request.PostData?.Elements.SelectMany(e => e.Bytes ?? new byte[0]).ToArray();
                if (body != null)
                    message.Content = new ByteArrayContent(body);
                foreach (string name in request.Headers)
                {
                    if (!message.Headers.TryAddWithoutValidation(name, request.Headers[name]))
                        message.Content?.Headers.TryAddWithoutValidation(name, request.Headers[name]);
                }

                using (var answer = _http.SendAsync(message).GetAwaiter().GetResult())
                {
                    response.StatusCode = (int)answer.StatusCode;
                    response.StatusText = answer.ReasonPhrase;
                    response.MimeType = answer.Content.Headers.ContentType?.MediaType;
                    var headers = new NameValueCollection();
                    foreach (var header in answer.Headers.Concat(answer.Content.Headers))
                        headers.Add(header.Key, string.Join(", ", header.Value));
                    response.Headers = headers;
                    return answer.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                // Chromium gives distinct codes for failures such as an unresolved name or a
                // timeout. Here every HttpRequestException becomes ConnectionRefused, and every
                // other unexpected exception becomes Failed.
                result.ErrorCode = ex is HttpRequestException ? CefErrorCode.ConnectionRefused
                    : ex is UriFormatException || ex is InvalidOperationException ? CefErrorCode.InvalidUrl
                    : CefErrorCode.Failed;
                return null;
            }
        }

        private static byte[] ApplyFilter(IResponseFilter filter, byte[] body)
        {
            using (filter)
            {
                var output = new MemoryStream();
                var buffer = new byte[64 * 1024];
                var offset = 0;
                while (true)
                {
                    var dataIn = offset < body.Length ? new MemoryStream(body, offset, body.Length - offset, false) : null;
                    var dataOut = new MemoryStream(buffer, 0, buffer.Length, true);
                    var status = filter.Filter(dataIn, out var dataInRead, dataOut, out var dataOutWritten);
                    output.Write(buffer, 0, (int)dataOutWritten);
                    offset += (int)dataInRead;
                    if (status == FilterStatus.Error)
                        return body;
                    if (status == FilterStatus.Done && offset >= body.Length)
                        return output.ToArray();
                    if (dataIn == null && dataOutWritten == 0)
                        return output.ToArray();
                }
            }
        }
    }

    internal class FetchResult
    {
        public CefErrorCode ErrorCode { get; set; }
        public int StatusCode { get; set; }
        public string StatusText { get; set; }
        public string MimeType { get; set; }
        public NameValueCollection Headers { get; set; }
        public byte[] Body { get; set; }
    }

    internal class StubBrowser : IBrowser, IBrowserHost
    {
        public StubBrowser(ChromiumWebBrowser control, int id)
        {
            Control = control;
            Identifier = id;
            Frame = new Frame(this);
        }

        public ChromiumWebBrowser Control { get; }
        public Frame Frame { get; }
        public int Identifier { get; }
        public bool IsDisposed { get; set; }
        public IFrame MainFrame => Frame;
        public bool HasDevTools { get; private set; }

        public IBrowserHost GetHost() => this;

        /// <summary>
        /// Only records the flag. Unlike CefSharp, no DevTools window is ever opened.
        /// </summary>
        public void ShowDevTools(IWindowInfo windowInfo = null, int inspectElementAtX = 0, int inspectElementAtY = 0) => HasDevTools = true;

        public void CloseDevTools() => HasDevTools = false;

        public void Dispose() => IsDisposed = true;
    }

    internal class Frame : IFrame
    {
        private readonly StubBrowser _browser;

        public Frame(StubBrowser browser)
        {
            _browser = browser;
        }

        public bool IsValid => !_browser.IsDisposed;
        /// <summary>
        /// The browser has only this one frame, and it always reports itself as main. A page with
        /// iframes gets no child frames, unlike in Chromium.
        /// </summary>
        public bool IsMain => true;
        public string Url { get; set; } = "about:blank";
        public IBrowser Browser => _browser;

        /// <summary>
        /// The startLine and timeout arguments are never passed on, so this call does not apply the
        /// timeout that CefSharp enforces on script evaluation.
        /// </summary>
        public Task<JavascriptResponse> EvaluateScriptAsync(string script, string scriptUrl = "about:blank", int startLine = 1, TimeSpan? timeout = null, bool useImmediatelyInvokedFuncExpression = false)
            => _browser.Control.EvaluateScriptAsync(useImmediatelyInvokedFuncExpression ? "(function() { " + script + " })();" : script, scriptUrl);

        public void ExecuteJavaScriptAsync(string code, string scriptUrl = "about:blank", int startLine = 1)
            => _browser.Control.EvaluateScriptAsync(code, scriptUrl);

        public void Dispose()
        {
        }
    }

    internal class Response : IResponse
    {
        public string MimeType { get; set; }
        public string Charset { get; set; }
        public int StatusCode { get; set; } = 200;
        public string StatusText { get; set; } = "OK";
        public NameValueCollection Headers { get; set; } = new NameValueCollection();

        public string GetHeaderByName(string name) => Headers?[name];
    }

    /// <summary>The callbacks a resource handler is handed; Wait blocks until it continues (30 s at most).</summary>
    internal class Callback : ICallback, IResourceReadCallback, IResourceSkipCallback
    {
        private readonly ManualResetEventSlim _done = new ManualResetEventSlim();
        private bool _continued;

        public bool IsDisposed { get; private set; }
        public int BytesRead { get; private set; }

        public void Continue()
        {
            _continued = true;
            _done.Set();
        }

        public void Continue(int bytesRead)
        {
            BytesRead = bytesRead;
            Continue();
        }

        public void Continue(long bytesSkipped) => Continue();

        public void Cancel() => _done.Set();

        public bool Wait() => _done.Wait(TimeSpan.FromSeconds(30)) && _continued;

        public void Dispose() => IsDisposed = true;
    }
}

namespace CefSharp
{
    public class Request : IRequest
    {
        public string Url { get; set; }
        public string Method { get; set; } = "GET";
        public NameValueCollection Headers { get; set; } = new NameValueCollection();
        public IPostData PostData { get; set; }

        public string GetHeaderByName(string name) => Headers[name];

        public void SetHeaderByName(string name, string value, bool overwrite)
        {
            if (overwrite || Headers[name] == null)
                Headers[name] = value;
        }

        public void InitializePostData() => PostData = new PostData();
    }

    public class PostData : IPostData
    {
        public IList<IPostDataElement> Elements { get; } = new List<IPostDataElement>();

        public bool AddData(byte[] bytes)
        {
            Elements.Add(new PostDataElement { Bytes = bytes });
            return true;
        }
    }

    public class PostDataElement : IPostDataElement
    {
        public byte[] Bytes { get; set; }
    }

    public class JavascriptObjectRepository : IJavascriptObjectRepository
    {
        private readonly Dictionary<string, object> _objects = new Dictionary<string, object>();

        public IJavascriptNameConverter NameConverter { get; set; }
        public JavascriptBinding.JavascriptBindingSettings Settings { get; } = new JavascriptBinding.JavascriptBindingSettings();

        public void Register(string name, object objectToBind, bool isAsync = false)
        {
            lock (_objects)
            {
                if (_objects.ContainsKey(name))
                    throw new ArgumentException($"object already bound under the name {name}", nameof(name));
                _objects.Add(name, objectToBind);
            }
        }

        public bool IsBound(string name)
        {
            lock (_objects) return _objects.ContainsKey(name);
        }

        internal KeyValuePair<string, object>[] BoundObjects
        {
            get { lock (_objects) return _objects.ToArray(); }
        }
    }
}
