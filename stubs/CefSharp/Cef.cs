// Stand-in for CefSharp's Cef, CefSettings and CefCustomScheme: Initialize keeps the settings
// (the registered schemes the browsers load through) and, with a remote debugging port, answers
// the DevTools HTTP endpoint on 127.0.0.1 as Chromium does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CefSharp
{
    public class CefCustomScheme
    {
        public string SchemeName { get; set; }
        public string DomainName { get; set; }
        public bool IsStandard { get; set; } = true;
        public bool IsLocal { get; set; }
        public bool IsSecure { get; set; } = true;
        public bool IsCorsEnabled { get; set; } = true;
        public bool IsCSPBypassing { get; set; }
        public bool IsFetchEnabled { get; set; } = true;
        public ISchemeHandlerFactory SchemeHandlerFactory { get; set; }
    }

    public class CommandLineArgDictionary : Dictionary<string, string>
    {
        public void Add(string key) => Add(key, "1");
    }

    public class CefSettings
    {
        private readonly List<CefCustomScheme> _schemes = new List<CefCustomScheme>();

        public string CachePath { get; set; }
        public LogSeverity LogSeverity { get; set; }
        public string LogFile { get; set; }
        public int RemoteDebuggingPort { get; set; }
        public CommandLineArgDictionary CefCommandLineArgs { get; } = new CommandLineArgDictionary();
        public IEnumerable<CefCustomScheme> CefCustomSchemes => _schemes;

        public void RegisterScheme(CefCustomScheme scheme) => _schemes.Add(scheme);
    }

    public static class Cef
    {
        private static TcpListener _devTools;

        /// <summary>
        /// These version members return fixed strings, unlike CefSharp, where they report the
        /// versions of the Chromium and CEF libraries it has loaded.
        /// </summary>
        public static string ChromiumVersion => "0.0.0.0 (stand-in, no Chromium)";
        public static string CefVersion => "0.0.0 (stand-in)";
        public static string CefSharpVersion => typeof(Cef).Assembly.GetName().Version.ToString();
        public static string CefCommitHash => "0000000";
        public static bool IsInitialized { get; private set; }
        /// <summary>
        /// In this stub, tasks from this factory run on the thread pool, unlike CefSharp, whose
        /// UIThreadTaskFactory runs them on CEF's UI thread.
        /// </summary>
        public static TaskFactory UIThreadTaskFactory { get; } = new TaskFactory();

        internal static CefSettings Settings { get; private set; } = new CefSettings();

        /// <summary>
        /// Here performDependencyCheck and browserProcessHandler are ignored and no browser process
        /// starts, unlike CefSharp, which checks its native dependencies are present when the flag
        /// is true and gives the handler browser-process callbacks.
        /// </summary>
        public static bool Initialize(CefSettings settings, bool performDependencyCheck = true, IBrowserProcessHandler browserProcessHandler = null)
        {
            if (IsInitialized)
                return false;

            Settings = settings ?? new CefSettings();
            if (!string.IsNullOrEmpty(Settings.CachePath))
                Directory.CreateDirectory(Settings.CachePath);
            if (Settings.RemoteDebuggingPort > 0)
                StartDevToolsEndpoint(Settings.RemoteDebuggingPort);

            IsInitialized = true;
            return true;
        }

        /// <summary>
        /// This only stops the DevTools listener and clears the flag, so Initialize can succeed
        /// again afterwards, unlike CefSharp, where initialize and shutdown can happen only once
        /// per process.
        /// </summary>
        public static void Shutdown()
        {
            _devTools?.Stop();
            _devTools = null;
            IsInitialized = false;
        }

        /// <summary>The registered factory for the URL's scheme (and domain, where the scheme names one).</summary>
        internal static CefCustomScheme FindScheme(string url)
        {
            var colon = url.IndexOf(':');
            if (colon < 1)
                return null;
            var scheme = url.Substring(0, colon);
            string host = null;
            try { host = new Uri(url).Host; } catch (UriFormatException) { }

            return Settings.CefCustomSchemes
                .Where(s => string.Equals(s.SchemeName, scheme, StringComparison.OrdinalIgnoreCase))
                .Where(s => string.IsNullOrEmpty(s.DomainName) || string.Equals(s.DomainName, host, StringComparison.OrdinalIgnoreCase))
                .OrderBy(s => string.IsNullOrEmpty(s.DomainName))
                .FirstOrDefault();
        }

        /// <summary>
        /// URLs of standard schemes (http, https and those registered as standard) in their canonical form, with
        /// dot segments resolved and unsafe characters escaped, as Chromium parses them.
        /// </summary>
        internal static string Canonicalize(string url)
        {
            var colon = url.IndexOf(':');
            var scheme = colon > 0 ? url.Substring(0, colon) : "";
            var standard = scheme.Equals("http", StringComparison.OrdinalIgnoreCase) || scheme.Equals("https", StringComparison.OrdinalIgnoreCase)
                || Settings.CefCustomSchemes.Any(s => s.IsStandard && string.Equals(s.SchemeName, scheme, StringComparison.OrdinalIgnoreCase));
            return standard && Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.AbsoluteUri : url;
        }

        private static void StartDevToolsEndpoint(int port)
        {
            _devTools = new TcpListener(IPAddress.Loopback, port);
            _devTools.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _devTools.Start();
            var listener = _devTools;
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (Exception) { return; }
                    Task.Run(() => AnswerDevTools(client, port));
                }
            }) { IsBackground = true, Name = "DevToolsEndpoint" }.Start();
        }

        /// <summary>
        /// GET /json/version and /json (the list of pages), as Chromium's DevTools endpoint answers them, and a page's
        /// DevTools WebSocket (/devtools/page/{id}) with the protocol's Page.navigate and Runtime.evaluate.
        /// </summary>
        private static void AnswerDevTools(TcpClient client, int port)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                var requestLine = reader.ReadLine() ?? "";
                string line, key = null;
                while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                {
                    if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                        key = line.Substring(18).Trim();
                }

                var path = requestLine.Split(' ').Skip(1).FirstOrDefault() ?? "/";
                if (key != null && path.StartsWith("/devtools/page/"))
                {
                    var target = Browsers.FirstOrDefault(b => "/devtools/page/" + b.GetBrowser().Identifier == path);
                    if (target != null)
                    {
                        DevToolsSession(stream, key, target);
                        return;
                    }
                }

                string status = "200 OK", body;
                // This answer carries three fields, fewer than Chromium's, which also gives the
                // WebSocket debugger URL and the V8 and WebKit versions.
                if (path.StartsWith("/json/version"))
                    body = $"{{\"Browser\":\"Chrome/{ChromiumVersion}\",\"Protocol-Version\":\"1.3\",\"User-Agent\":\"CefSharp {CefSharpVersion}\"}}";
                else if (path == "/json" || path.StartsWith("/json/list"))
                    body = "[" + string.Join(",", Browsers.Select(b => $"{{\"type\":\"page\",\"url\":\"{b.Address}\",\"webSocketDebuggerUrl\":\"ws://127.0.0.1:{port}/devtools/page/{b.GetBrowser().Identifier}\"}}")) + "]";
                else
                {
                    status = "404 Not Found";
                    body = "{}";
                }

                var bytes = Encoding.UTF8.GetBytes(body);
                var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: application/json\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        private static void DevToolsSession(Stream stream, string key, WinForms.ChromiumWebBrowser target)
        {
            var accept = Convert.ToBase64String(System.Security.Cryptography.SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            var head = Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
            stream.Write(head, 0, head.Length);
            var json = new System.Web.Script.Serialization.JavaScriptSerializer();

            string text;
            while ((text = WebSocketFrames.Read(stream)) != null)
            {
                var message = json.Deserialize<Dictionary<string, object>>(text);
                var parameters = message.TryGetValue("params", out var p) ? p as Dictionary<string, object> : null;
                object result;
                // Only Page.navigate and Runtime.evaluate are answered; every other method gets
                // error -32601 and no events are ever sent, unlike Chromium, which implements the
                // whole DevTools protocol.
                switch (message.TryGetValue("method", out var method) ? method as string : null)
                {
                    case "Page.navigate":
                        target.Load(parameters?["url"] as string);
                        result = new { frameId = target.GetBrowser().Identifier.ToString() };
                        break;
                    case "Runtime.evaluate":
                        var response = target.GetBrowser().MainFrame.EvaluateScriptAsync(parameters?["expression"] as string).Result;
                        // Any non-null result is reported with type "object" and its value inline,
                        // unlike Chromium, which reports the JavaScript type (string, number and
                        // so on) and returns objects by remote reference unless the value is
                        // requested.
                        result = response.Success
                            ? (object)new { result = new { type = response.Result == null ? "undefined" : "object", value = response.Result } }
                            : new { result = new { type = "object", subtype = "error", description = response.Message }, exceptionDetails = new { text = response.Message } };
                        break;
                    default:
                        WebSocketFrames.Write(stream, json.Serialize(new { id = message["id"], error = new { code = -32601, message = $"'{method}' wasn't found" } }));
                        continue;
                }
                WebSocketFrames.Write(stream, json.Serialize(new { id = message["id"], result }));
            }
        }

        internal static readonly List<WinForms.ChromiumWebBrowser> BrowserList = new List<WinForms.ChromiumWebBrowser>();

        private static WinForms.ChromiumWebBrowser[] Browsers
        {
            get { lock (BrowserList) return BrowserList.ToArray(); }
        }
    }
}

namespace CefSharp
{
    /// <summary>WebSocket text frames (RFC 6455): masked from the client, unmasked to it.</summary>
    internal static class WebSocketFrames
    {
        public static string Read(Stream stream)
        {
            var message = new MemoryStream();
            while (true)
            {
                var header = ReadExactly(stream, 2);
                if (header == null)
                    return null;
                var opcode = header[0] & 0x0F;
                long length = header[1] & 0x7F;
                if (length == 126)
                    length = (ReadExactly(stream, 2) ?? new byte[2]).Aggregate(0L, (a, b) => (a << 8) | b);
                else if (length == 127)
                    length = (ReadExactly(stream, 8) ?? new byte[8]).Aggregate(0L, (a, b) => (a << 8) | b);
                var mask = (header[1] & 0x80) != 0 ? ReadExactly(stream, 4) : null;
                var payload = ReadExactly(stream, (int)length);
                if (payload == null || opcode == 0x8)
                    return null;
                for (int i = 0; mask != null && i < payload.Length; i++)
                    payload[i] ^= mask[i % 4];
                if (opcode == 0x9 || opcode == 0xA)
                    continue;
                message.Write(payload, 0, payload.Length);
                if ((header[0] & 0x80) != 0)
                    return Encoding.UTF8.GetString(message.ToArray());
            }
        }

        public static void Write(Stream stream, string text)
        {
            var payload = Encoding.UTF8.GetBytes(text);
            var frame = new MemoryStream();
            frame.WriteByte(0x81);
            if (payload.Length < 126)
                frame.WriteByte((byte)payload.Length);
            else if (payload.Length <= ushort.MaxValue)
            {
                frame.WriteByte(126);
                frame.WriteByte((byte)(payload.Length >> 8));
                frame.WriteByte((byte)payload.Length);
            }
            else
            {
                frame.WriteByte(127);
                for (int shift = 56; shift >= 0; shift -= 8)
                    frame.WriteByte((byte)((long)payload.Length >> shift));
            }
            frame.Write(payload, 0, payload.Length);
            frame.WriteTo(stream);
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(buffer, read, count - read)) <= 0)
                    return null;
            }
            return buffer;
        }
    }
}
