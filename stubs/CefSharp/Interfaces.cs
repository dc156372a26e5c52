// Stand-in for CefSharp (Chromium Embedded Framework for .NET), which is not served here: the
// interfaces, enums and event arguments of CefSharp that the Presenter uses, nothing more.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using CefSharp.Callback;

namespace CefSharp
{
    public interface IWebBrowser : IDisposable
    {
        string Address { get; }
        bool IsBrowserInitialized { get; }
        IRequestHandler RequestHandler { get; set; }
        IContextMenuHandler MenuHandler { get; set; }
        IJavascriptObjectRepository JavascriptObjectRepository { get; }
        event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;
        event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        event EventHandler<LoadErrorEventArgs> LoadError;
        IBrowser GetBrowser();
        void Load(string url);
        Task<LoadUrlAsyncResponse> LoadUrlAsync(string url);
    }

    public static class WebBrowserExtensions
    {
        public static IBrowserHost GetBrowserHost(this IWebBrowser browser) => browser.GetBrowser()?.GetHost();
        public static IFrame GetMainFrame(this IWebBrowser browser) => browser.GetBrowser()?.MainFrame;
        /// <summary>
        /// Nothing is checked before the frame is called. With no browser yet, or no main frame,
        /// GetMainFrame gives null and this throws a NullReferenceException, whereas CefSharp's
        /// extension checks the browser and frame first and throws its own exception.
        /// </summary>
        public static Task<JavascriptResponse> EvaluateScriptAsync(this IWebBrowser browser, string script, TimeSpan? timeout = null) => browser.GetMainFrame().EvaluateScriptAsync(script, timeout: timeout);
        /// <summary>
        /// As with EvaluateScriptAsync, the browser is not checked first, so a missing main frame
        /// ends in a NullReferenceException rather than CefSharp's exception about JavaScript not
        /// being ready in the main frame.
        /// </summary>
        public static void ExecuteScriptAsync(this IWebBrowser browser, string script) => browser.GetMainFrame().ExecuteJavaScriptAsync(script);
    }

    public interface IBrowser : IDisposable
    {
        int Identifier { get; }
        bool IsDisposed { get; }
        IFrame MainFrame { get; }
        IBrowserHost GetHost();
    }

    public interface IBrowserHost
    {
        bool HasDevTools { get; }
        void ShowDevTools(IWindowInfo windowInfo = null, int inspectElementAtX = 0, int inspectElementAtY = 0);
        void CloseDevTools();
    }

    public interface IWindowInfo
    {
        IntPtr ParentWindowHandle { get; }
        void SetAsChild(IntPtr parentHandle, int left, int top, int right, int bottom);
    }

    public class WindowInfo : IWindowInfo
    {
        public IntPtr ParentWindowHandle { get; private set; }
        public System.Drawing.Rectangle Bounds { get; private set; }

        public void SetAsChild(IntPtr parentHandle, int left, int top, int right, int bottom)
        {
            ParentWindowHandle = parentHandle;
            Bounds = System.Drawing.Rectangle.FromLTRB(left, top, right, bottom);
        }
    }

    public interface IFrame : IDisposable
    {
        bool IsValid { get; }
        bool IsMain { get; }
        string Url { get; }
        IBrowser Browser { get; }
        Task<JavascriptResponse> EvaluateScriptAsync(string script, string scriptUrl = "about:blank", int startLine = 1, TimeSpan? timeout = null, bool useImmediatelyInvokedFuncExpression = false);
        void ExecuteJavaScriptAsync(string code, string scriptUrl = "about:blank", int startLine = 1);
    }

    public interface IRequest
    {
        string Url { get; set; }
        string Method { get; set; }
        NameValueCollection Headers { get; set; }
        IPostData PostData { get; set; }
        string GetHeaderByName(string name);
        void SetHeaderByName(string name, string value, bool overwrite);
        void InitializePostData();
    }

    public interface IPostData
    {
        IList<IPostDataElement> Elements { get; }
        bool AddData(byte[] bytes);
    }

    public interface IPostDataElement
    {
        byte[] Bytes { get; set; }
    }

    public interface IResponse
    {
        string MimeType { get; set; }
        string Charset { get; set; }
        int StatusCode { get; set; }
        string StatusText { get; set; }
        NameValueCollection Headers { get; set; }
        string GetHeaderByName(string name);
    }

    public interface ICallback : IDisposable
    {
        bool IsDisposed { get; }
        void Continue();
        void Cancel();
    }

    public interface IRequestCallback : IDisposable
    {
        bool IsDisposed { get; }
        void Continue(bool allow);
    }

    public interface IAuthCallback : IDisposable
    {
        void Continue(string username, string password);
    }

    /// <summary>
    /// This has no members, so code handed this callback can only dispose it; CefSharp's callback
    /// also has Select to pick a certificate.
    /// </summary>
    public interface ISelectClientCertificateCallback : IDisposable
    {
    }

    public interface IRunContextMenuCallback : IDisposable
    {
    }

    public interface IResourceHandler : IDisposable
    {
        bool Open(IRequest request, out bool handleRequest, ICallback callback);
        void GetResponseHeaders(IResponse response, out long responseLength, out string redirectUrl);
        bool Skip(long bytesToSkip, out long bytesSkipped, IResourceSkipCallback callback);
        bool Read(Stream dataOut, out int bytesRead, IResourceReadCallback callback);
        void Cancel();
        bool ProcessRequest(IRequest request, ICallback callback);
        bool ReadResponse(Stream dataOut, out int bytesRead, ICallback callback);
    }

    public interface ISchemeHandlerFactory
    {
        IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request);
    }

    public interface IRequestHandler
    {
        bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect);
        bool OnOpenUrlFromTab(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture);
        IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling);
        bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback);
        bool OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback);
        bool OnSelectClientCertificate(IWebBrowser chromiumWebBrowser, IBrowser browser, bool isProxy, string host, int port, X509Certificate2Collection certificates, ISelectClientCertificateCallback callback);
        void OnRenderViewReady(IWebBrowser chromiumWebBrowser, IBrowser browser);
        void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser, CefTerminationStatus status);
        void OnDocumentAvailableInMainFrame(IWebBrowser chromiumWebBrowser, IBrowser browser);
    }

    public interface IResourceRequestHandler : IDisposable
    {
        IResourceHandler GetResourceHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request);
        IResponseFilter GetResourceResponseFilter(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response);
        void OnResourceLoadComplete(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength);
    }

    public interface IResponseFilter : IDisposable
    {
        bool InitFilter();
        FilterStatus Filter(Stream dataIn, out long dataInRead, Stream dataOut, out long dataOutWritten);
    }

    public interface ISslInfo
    {
        CertStatus CertStatus { get; }
        X509Certificate2 X509Certificate { get; }
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
        bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);
        void OnContextMenuDismissed(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame);
        bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }

    public interface IContextMenuParams
    {
    }

    /// <summary>
    /// Only Clear is declared; CefSharp's menu model also adds, removes and reads items.
    /// </summary>
    public interface IMenuModel
    {
        bool Clear();
    }

    public interface IJavascriptCallback : IDisposable
    {
        bool CanExecute { get; }
        bool IsDisposed { get; }
        Task<JavascriptResponse> ExecuteAsync(params object[] parms);
    }

    public interface IJavascriptNameConverter
    {
        string ConvertToJavascript(string name);
    }

    public interface IJavascriptObjectRepository
    {
        IJavascriptNameConverter NameConverter { get; set; }
        JavascriptBinding.JavascriptBindingSettings Settings { get; }
        void Register(string name, object objectToBind, bool isAsync = false);
        bool IsBound(string name);
    }

    public interface IBrowserSettings
    {
        int? DefaultFontSize { get; set; }
        int? DefaultFixedFontSize { get; set; }
    }

    public class BrowserSettings : IBrowserSettings
    {
        public int? DefaultFontSize { get; set; }
        public int? DefaultFixedFontSize { get; set; }
    }

    public interface IBrowserProcessHandler : IDisposable
    {
    }

    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public object Result { get; set; }
    }

    public class LoadUrlAsyncResponse
    {
        public LoadUrlAsyncResponse(CefErrorCode errorCode, int httpStatusCode)
        {
            ErrorCode = errorCode;
            HttpStatusCode = httpStatusCode;
        }

        public CefErrorCode ErrorCode { get; }
        public int HttpStatusCode { get; }
        public bool Success => ErrorCode == CefErrorCode.None && HttpStatusCode == 200;
    }

    public class ConsoleMessageEventArgs : EventArgs
    {
        public ConsoleMessageEventArgs(IBrowser browser, LogSeverity level, string message, string source, int line)
        {
            Browser = browser; Level = level; Message = message; Source = source; Line = line;
        }

        public IBrowser Browser { get; }
        public LogSeverity Level { get; }
        public string Message { get; }
        public string Source { get; }
        public int Line { get; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(IBrowser browser, bool isLoading) { Browser = browser; IsLoading = isLoading; }
        public IBrowser Browser { get; }
        public bool IsLoading { get; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(IBrowser browser, IFrame frame, string url, int httpStatusCode)
        {
            Browser = browser; Frame = frame; Url = url; HttpStatusCode = httpStatusCode;
        }

        public IBrowser Browser { get; }
        public IFrame Frame { get; }
        public string Url { get; }
        public int HttpStatusCode { get; }
    }

    public class LoadErrorEventArgs : EventArgs
    {
        public LoadErrorEventArgs(IBrowser browser, IFrame frame, CefErrorCode errorCode, string errorText, string failedUrl)
        {
            Browser = browser; Frame = frame; ErrorCode = errorCode; ErrorText = errorText; FailedUrl = failedUrl;
        }

        public IBrowser Browser { get; }
        public IFrame Frame { get; }
        public CefErrorCode ErrorCode { get; }
        public string ErrorText { get; }
        public string FailedUrl { get; }
    }

    public enum LogSeverity
    {
        Default = 0,
        Verbose = 1,
        Info = 2,
        Warning = 3,
        Error = 4,
        Fatal = 5,
        Disable = 99,
    }

    /// <summary>
    /// Holds only a few of Chromium's net error codes, with Chromium's values; any other code cast
    /// to this enum has no name here.
    /// </summary>
    public enum CefErrorCode
    {
        None = 0,
        Failed = -2,
        Aborted = -3,
        ConnectionRefused = -102,
        NameNotResolved = -105,
        InvalidUrl = -300,
        UnknownUrlScheme = -302,
    }

    /// <summary>
    /// Holds only the first three of CefSharp's certificate status bits, with the same values;
    /// other bits have no name here.
    /// </summary>
    [Flags]
    public enum CertStatus
    {
        None = 0,
        CommonNameInvalid = 1,
        DateInvalid = 2,
        AuthorityInvalid = 4,
    }

    public enum CefTerminationStatus
    {
        AbnormalTermination,
        ProcessWasKilled,
        ProcessCrashed,
        OutOfMemory,
    }

    public enum WindowOpenDisposition
    {
        Unknown,
        CurrentTab,
        SingletonTab,
        NewForegroundTab,
        NewBackgroundTab,
        NewPopup,
        NewWindow,
        SaveToDisk,
        OffTheRecord,
        IgnoreAction,
    }

    public enum UrlRequestStatus
    {
        Unknown = 0,
        Success = 1,
        IoPending = 2,
        Canceled = 3,
        Failed = 4,
    }

    public enum FilterStatus
    {
        NeedMoreData,
        Done,
        Error,
    }

    /// <summary>
    /// Holds only NotFound; CefSharp's command ids, such as Back or Copy, are not defined here.
    /// </summary>
    public enum CefMenuCommand
    {
        NotFound = -1,
    }

    [Flags]
    public enum CefEventFlags
    {
        None = 0,
    }
}

namespace CefSharp.Callback
{
    public interface IResourceReadCallback : IDisposable
    {
        bool IsDisposed { get; }
        void Continue(int bytesRead);
    }

    public interface IResourceSkipCallback : IDisposable
    {
        bool IsDisposed { get; }
        void Continue(long bytesSkipped);
    }
}

namespace CefSharp.JavascriptBinding
{
    public class JavascriptBindingSettings
    {
        public bool LegacyBindingEnabled { get; set; }
    }
}
