// Stand-in for Chromium's script engine: a page's inline and src scripts run in the JavaScript
// interpreter Jint, with each object of the JavascriptObjectRepository bound under its name (as
// CefSharp's legacy binding exposes them), console.log, setTimeout/setInterval and location.href.
// No DOM. Every script of a browser runs on that browser's one script thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Jint;
using Jint.Native;
using Jint.Runtime;
using Jint.Runtime.Interop;

namespace CefSharp.WinForms
{
    internal class ScriptHost : IDisposable
    {
        /// <summary>
        /// The console methods join their arguments with spaces and turn non-strings into JSON,
        /// with no %s or %d substitution as in Chromium. setTimeout and setInterval only call a
        /// function: given a string, fn.apply throws a TypeError when the timer fires, whereas
        /// Chromium runs the string as code.
        /// </summary>
        private const string Prelude = @"
var window = this;
var console = (function (sink) {
  function text(args) {
    return Array.prototype.map.call(args, function (a) {
      if (typeof a === 'string') return a;
      try { var json = JSON.stringify(a); return json === undefined ? String(a) : json; } catch (e) { return String(a); }
    }).join(' ');
  }
  return {
    debug: function () { sink(1, text(arguments)); },
    log: function () { sink(2, text(arguments)); },
    info: function () { sink(2, text(arguments)); },
    warn: function () { sink(3, text(arguments)); },
    error: function () { sink(4, text(arguments)); }
  };
})(__console);
function setTimeout(fn, ms) { var args = Array.prototype.slice.call(arguments, 2); return __timer(function () { fn.apply(window, args); }, ms || 0, false); }
function setInterval(fn, ms) { var args = Array.prototype.slice.call(arguments, 2); return __timer(function () { fn.apply(window, args); }, ms || 0, true); }
function clearTimeout(id) { __clearTimer(id); }
var clearInterval = clearTimeout;
";

        private static readonly Regex ScriptTag = new Regex(@"<script\b([^>]*)>(.*?)</script\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex SrcAttribute = new Regex(@"\bsrc\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase);
        private static readonly Regex TypeAttribute = new Regex(@"\btype\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase);

        private readonly ChromiumWebBrowser _browser;
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Dictionary<int, Timer> _timers = new Dictionary<int, Timer>();
        private Engine _engine;
        private string _url = "about:blank";
        private int _page;
        private int _timerIds;

        public ScriptHost(ChromiumWebBrowser browser)
        {
            _browser = browser;
            new Thread(() =>
            {
                foreach (var action in _queue.GetConsumingEnumerable())
                {
                    try { action(); }
                    catch (Exception) { }
                }
            }) { IsBackground = true, Name = "ScriptThread" }.Start();
        }

        /// <summary>The number of the page whose scripts run now; callbacks and timers of an older page do nothing.</summary>
        public int Page => Volatile.Read(ref _page);

        /// <summary>Runs on the script thread, with the current page's engine.</summary>
        public Task<T> Run<T>(Func<Engine, T> work)
        {
            var done = new TaskCompletionSource<T>();
            try
            {
                _queue.Add(() =>
                {
                    try { done.SetResult(work(_engine ?? (_engine = CreateEngine()))); }
                    catch (Exception ex) { done.SetException(ex); }
                });
            }
            catch (InvalidOperationException ex)
            {
                done.SetException(ex);
            }
            return done.Task;
        }

        /// <summary>A new page: a fresh engine, then its scripts in document order, src scripts fetched as the page was.</summary>
        public Task LoadPage(string url, string html, Func<string, string> fetchScript)
        {
            return Run(engine =>
            {
                Interlocked.Increment(ref _page);
                ClearTimers();
                _url = url;
                _engine = CreateEngine();

                foreach (Match tag in ScriptTag.Matches(html ?? ""))
                {
                    var type = FirstGroup(TypeAttribute.Match(tag.Groups[1].Value));
                    // Any script whose type does not contain "javascript" is skipped, so
                    // type="module" and text/ecmascript scripts never run here, though Chromium
                    // runs both.
                    if (!string.IsNullOrEmpty(type) && type.IndexOf("javascript", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    var src = FirstGroup(SrcAttribute.Match(tag.Groups[1].Value));
                    string source = url, code = tag.Groups[2].Value;
                    if (src != null)
                    {
                        source = Uri.TryCreate(new Uri(url), src, out var absolute) ? absolute.AbsoluteUri : src;
                        code = fetchScript(source);
                        if (code == null)
                        {
                            Console(LogSeverity.Error, $"Failed to load resource: {source}", source, 0);
                            continue;
                        }
                    }
                    Execute(code, source);
                }
                return true;
            });
        }

        public Task<JavascriptResponse> Evaluate(string script, string scriptUrl)
        {
            return Run(engine =>
            {
                try
                {
                    var value = engine.Evaluate(script, scriptUrl);
                    return new JavascriptResponse { Success = true, Result = value.IsUndefined() ? null : value.ToObject() };
                }
                catch (Exception ex) when (ex is JavaScriptException || ex is JintException || ex is Acornima.ParseErrorException)
                {
                    return new JavascriptResponse { Success = false, Message = ex.Message };
                }
            });
        }

        public void Execute(string code, string source)
        {
            try
            {
                _engine.Execute(code, source);
            }
            catch (JavaScriptException ex)
            {
                Console(LogSeverity.Error, "Uncaught " + Describe(ex), source, ex.Location.Start.Line);
            }
            catch (Exception ex) when (ex is JintException || ex is Acornima.ParseErrorException)
            {
                Console(LogSeverity.Error, "Uncaught " + ex.Message, source, 0);
            }
        }

        private Engine CreateEngine()
        {
            var page = Page;
            var engine = new Engine(options => options
                .CatchClrExceptions()
                .SetTypeConverter(e => new CallbackConverter(e, this)));

            foreach (var bound in ((JavascriptObjectRepository)_browser.JavascriptObjectRepository).BoundObjects)
                engine.SetValue(bound.Key, bound.Value);

            engine.SetValue("__console", new Action<int, string>((level, message) => Console((LogSeverity)level, message, _url, 0)));
            engine.SetValue("__timer", new Func<JsValue, double, bool, int>((callback, ms, repeat) => AddTimer(page, callback, ms, repeat)));
            engine.SetValue("__clearTimer", new Action<double>(id => RemoveTimer((int)id)));
            engine.Execute(Prelude, "prelude");
            // location has only href and is frozen, so assigning location.href has no effect and
            // never navigates as it does in Chromium.
            engine.Execute("var location = Object.freeze({ href: " + JsonString(_url) + " });", "prelude");
            return engine;
        }

        private void Console(LogSeverity level, string message, string source, int line)
            => _browser.RaiseConsoleMessage(level, message, source, line);

        private int AddTimer(int page, JsValue callback, double ms, bool repeat)
        {
            var id = Interlocked.Increment(ref _timerIds);
            var due = TimeSpan.FromMilliseconds(Math.Max(0, ms));
            var timer = new Timer(_ =>
            {
                try
                {
                    _queue.Add(() =>
                    {
                        if (page != Page)
                            return;
                        if (!repeat)
                            RemoveTimer(id);
                        try { _engine.Invoke(callback); }
                        catch (JavaScriptException ex) { Console(LogSeverity.Error, "Uncaught " + Describe(ex), _url, ex.Location.Start.Line); }
                    });
                }
                catch (InvalidOperationException) { }
            });
            lock (_timers)
                _timers[id] = timer;
            timer.Change(due, repeat ? (due > TimeSpan.Zero ? due : TimeSpan.FromMilliseconds(1)) : Timeout.InfiniteTimeSpan);
            return id;
        }

        private void RemoveTimer(int id)
        {
            lock (_timers)
            {
                if (_timers.TryGetValue(id, out var timer))
                {
                    timer.Dispose();
                    _timers.Remove(id);
                }
            }
        }

        private void ClearTimers()
        {
            lock (_timers)
            {
                foreach (var timer in _timers.Values)
                    timer.Dispose();
                _timers.Clear();
            }
        }

        /// <summary>What was thrown, as Chromium's console shows it (for an Error: its name and message).</summary>
        private static string Describe(JavaScriptException ex)
        {
            try { return Jint.Runtime.TypeConverter.ToString(ex.Error); }
            catch (Exception) { return ex.Message; }
        }

        private static string FirstGroup(Match match)
            => match.Success ? match.Groups.Cast<Group>().Skip(1).FirstOrDefault(g => g.Success)?.Value : null;

        private static string JsonString(string value)
        {
            var builder = new StringBuilder("\"");
            foreach (var c in value)
            {
                if (c == '"' || c == '\\') builder.Append('\\').Append(c);
                else if (c < ' ' || c > '~') builder.Append("\\u").Append(((int)c).ToString("x4"));
                else builder.Append(c);
            }
            return builder.Append('"').ToString();
        }

        public void Dispose()
        {
            Interlocked.Increment(ref _page);
            ClearTimers();
            _queue.CompleteAdding();
        }

        /// <summary>A script function handed to a bound method's IJavascriptCallback parameter.</summary>
        private class CallbackConverter : DefaultTypeConverter
        {
            private readonly ScriptHost _host;

            public CallbackConverter(Engine engine, ScriptHost host) : base(engine)
            {
                _host = host;
            }

            public override bool TryConvert(object value, Type type, IFormatProvider formatProvider, out object converted)
            {
                if (type == typeof(IJavascriptCallback) && value is Delegate function)
                {
                    converted = new JavascriptCallback(_host, function);
                    return true;
                }
                return base.TryConvert(value, type, formatProvider, out converted);
            }

            public override object Convert(object value, Type type, IFormatProvider formatProvider)
                => TryConvert(value, type, formatProvider, out var converted) ? converted : base.Convert(value, type, formatProvider);
        }

        private class JavascriptCallback : IJavascriptCallback
        {
            private readonly ScriptHost _host;
            private readonly Delegate _function;
            private readonly int _page;

            public JavascriptCallback(ScriptHost host, Delegate function)
            {
                _host = host;
                _function = function;
                _page = host.Page;
            }

            public bool IsDisposed { get; private set; }
            public bool CanExecute => !IsDisposed && _page == _host.Page;

            public Task<JavascriptResponse> ExecuteAsync(params object[] parms)
            {
                if (!CanExecute)
                    return Task.FromResult(new JavascriptResponse { Success = false, Message = "the frame of this callback is gone" });

                return _host.Run(engine =>
                {
                    try
                    {
                        // ExecuteAsync(null) hands the page one null argument
                        var args = (parms ?? new object[] { null }).Select(p => JsValue.FromObject(engine, p)).ToArray();
                        var result = (JsValue)_function.DynamicInvoke(JsValue.Undefined, args);
                        return new JavascriptResponse { Success = true, Result = result == null || result.IsUndefined() ? null : result.ToObject() };
                    }
                    catch (Exception ex)
                    {
                        var inner = (ex as System.Reflection.TargetInvocationException)?.InnerException ?? ex;
                        _host.Console(LogSeverity.Error, "Uncaught " + inner.Message, _host._url, 0);
                        return new JavascriptResponse { Success = false, Message = inner.Message };
                    }
                });
            }

            public void Dispose() => IsDisposed = true;
        }
    }
}
