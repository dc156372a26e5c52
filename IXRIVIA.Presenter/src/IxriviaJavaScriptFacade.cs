using CefSharp.WinForms;

namespace IXRIVIA
{
    /// <summary>
    /// The object that pages reach as <c>IXRIVIA</c>: one property for each object that pages call.
    /// </summary>
    internal class IxriviaJavaScriptFacade
    {
        /// <summary>
        /// The kiosk form, for the page objects that act on the window.
        /// </summary>
        public static Main MainForm { get; private set; }

        private readonly ChromiumWebBrowser _browser;

        public IxriviaJavaScriptFacade(Main mainForm, ChromiumWebBrowser browser)
        {
            MainForm = mainForm;
            _browser = browser;
            global::IXRIVIA.CEF.Vlc.Instance.MainForm = mainForm;
        }

        public global::IXRIVIA.CEF.CEF CEF => global::IXRIVIA.CEF.CEF.Instance;

        public global::IXRIVIA.CEF.Application Application => global::IXRIVIA.CEF.Application.Instance;

        public global::IXRIVIA.CEF.Vlc Vlc => global::IXRIVIA.CEF.Vlc.Instance;

        public global::IXRIVIA.CEF.DeviceInfo DeviceInfo => global::IXRIVIA.CEF.DeviceInfo.Instance;

        /// <summary>
        /// Only where the read-only key <c>cef_enable_diagnostics_object</c> is set: the object can lock up and end
        /// the process.
        /// </summary>
        public global::IXRIVIA.CEF.Diagnostics Diagnostics =>
            NamedValueCache.Instance.IsFeatureFlagEnabled("CefEnableDiagnosticsObject") ? global::IXRIVIA.CEF.Diagnostics.Instance : null;

        public global::IXRIVIA.CEF.Watchdog Watchdog => global::IXRIVIA.CEF.Watchdog.Instance;

        public Rpc Rpc => Rpc.Instance;

        public global::IXRIVIA.CEF.Host Host => global::IXRIVIA.CEF.Host.Instance;
    }
}
