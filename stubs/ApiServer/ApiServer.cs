// Stands in for the product's cloud API and asset CDN (the host behind `base_url_api` and
// IxriviaAssetChunkedDownloader.ApiBaseUri), which can't be had here. An HttpListener on 127.0.0.1
// answers what the code calls, computed from the files in the folder it is given:
//   GET  /cdn/asset/info/?arls[]=asset://uuid=U   one entry per file <folder>/assets/U/<kind>/<name>,
//                                                  with its length, SHA-256 and URL under /files/
//   GET|HEAD /files/<path>                         the file <folder>/<path>; honours Range
//   GET  /signage/configuration                    the file <folder>/signage/configuration.json
//   POST /player/detail/U, /player/detail/cache/U  the posted form, recorded as JSON in
//                                                  <folder>/posted/player/detail[/cache]/U.json
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MimeTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApiServer
{
  public class ApiServer : IDisposable
  {
    private readonly HttpListener _listener = new HttpListener();
    private readonly string _root;
    private readonly string _baseUrl;

    public ApiServer(int port, string folder)
    {
      _root = Path.GetFullPath(folder);
      _baseUrl = $"http://127.0.0.1:{port}";
      _listener.Prefixes.Add(_baseUrl + "/");
    }

    public string BaseUrl => _baseUrl;

    public void Start()
    {
      Directory.CreateDirectory(_root);
      _listener.Start();
      new Thread(Listen) { IsBackground = true, Name = "ApiServer" }.Start();
    }

    private void Listen()
    {
      while (_listener.IsListening)
      {
        HttpListenerContext context;
        try
        {
          context = _listener.GetContext();
        }
        catch (Exception)
        {
          return;
        }
        ThreadPool.QueueUserWorkItem(_ => Handle(context));
      }
    }

    private void Handle(HttpListenerContext context)
    {
      var request = context.Request;
      var response = context.Response;
      string path = request.Url.AbsolutePath;
      try
      {
        if (request.HttpMethod == "GET" && Regex.IsMatch(path, "^/cdn/asset/info/?$"))
        {
          AssetInfo(request, response);
        }
        else if ((request.HttpMethod == "GET" || request.HttpMethod == "HEAD") && path.StartsWith("/files/"))
        {
          ServeFile(LocalPath(path.Substring("/files/".Length)), request, response);
        }
        else if (request.HttpMethod == "GET" && path.TrimEnd('/') == "/signage/configuration")
        {
          ServeFile(Path.Combine(_root, "signage", "configuration.json"), request, response);
        }
        else if (request.HttpMethod == "POST" && Regex.IsMatch(path, "^/player/detail/(cache/)?[^/]+$"))
        {
          Record(path, request, response);
        }
        else
        {
          WriteJson(response, 404, new JObject { ["status"] = "ERROR", ["message"] = new JObject { ["code"] = "not_found" } });
        }
      }
      catch (Exception e)
      {
        Console.Error.WriteLine($"{request.HttpMethod} {path}: {e.Message}");
        try
        {
          WriteJson(response, 500, new JObject { ["status"] = "ERROR", ["message"] = new JObject { ["code"] = e.GetType().Name } });
        }
        catch (Exception)
        {
        }
      }
      finally
      {
        Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} {request.Headers["Range"]} -> {response.StatusCode}");
        try
        {
          response.Close();
        }
        catch (Exception)
        {
        }
      }
    }

    /// <summary>Maps a URL path below the root to a file, refusing anything outside the root.</summary>
    private string LocalPath(string relative)
    {
      string full = Path.GetFullPath(Path.Combine(_root, Uri.UnescapeDataString(relative)));
      return full.StartsWith(_root + Path.DirectorySeparatorChar) ? full : null;
    }

    private static Dictionary<string, List<string>> ParseForm(string text)
    {
      var result = new Dictionary<string, List<string>>();
      foreach (var pair in (text ?? "").TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
      {
        int i = pair.IndexOf('=');
        string key = Uri.UnescapeDataString((i < 0 ? pair : pair.Substring(0, i)).Replace('+', ' '));
        string value = i < 0 ? "" : Uri.UnescapeDataString(pair.Substring(i + 1).Replace('+', ' '));
        if (!result.TryGetValue(key, out var values))
        {
          result[key] = values = new List<string>();
        }
        values.Add(value);
      }
      return result;
    }

    private void AssetInfo(HttpListenerRequest request, HttpListenerResponse response)
    {
      var arls = ParseForm(request.Url.Query).TryGetValue("arls[]", out var list) ? list : new List<string>();
      var assets = new JArray();
      foreach (var arl in arls)
      {
        var match = Regex.Match(arl, "^asset://uuid=([0-9A-Za-z-]+)$");
        string folder = match.Success ? Path.Combine(_root, "assets", match.Groups[1].Value) : null;
        if (folder == null || !Directory.Exists(folder))
        {
          continue;
        }
        foreach (var kindFolder in Directory.GetDirectories(folder).OrderBy(f => f, StringComparer.Ordinal))
        {
          foreach (var file in Directory.GetFiles(kindFolder).OrderBy(f => f, StringComparer.Ordinal))
          {
            var info = new FileInfo(file);
            string relative = file.Substring(_root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
            string url = _baseUrl + "/files/" + string.Join("/", relative.Split('/').Select(Uri.EscapeDataString));
            assets.Add(new JObject
            {
              ["uuid"] = match.Groups[1].Value,
              ["arl"] = arl,
              ["name"] = info.Name,
              ["type"] = MimeTypeMap.GetMimeType(info.Extension),
              ["kind"] = Path.GetFileName(kindFolder),
              ["created"] = new DateTimeOffset(info.CreationTimeUtc).ToUnixTimeSeconds(),
              ["modified"] = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds(),
              ["length"] = info.Length.ToString(),
              ["hash"] = Sha256(file),
              ["redirect"] = url,
              ["path"] = url
            });
          }
        }
      }
      if (assets.Count == 0)
      {
        WriteJson(response, 404, new JObject { ["status"] = "ERROR", ["message"] = new JObject { ["code"] = "asset_not_found" }, ["assets"] = assets });
        return;
      }
      WriteJson(response, 200, new JObject { ["status"] = "OK", ["assets"] = assets });
    }

    private static string Sha256(string file)
    {
      using (var sha = SHA256.Create())
      using (var stream = File.OpenRead(file))
      {
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
      }
    }

    private static void ServeFile(string file, HttpListenerRequest request, HttpListenerResponse response)
    {
      if (file == null || !File.Exists(file))
      {
        WriteJson(response, 404, new JObject { ["status"] = "ERROR", ["message"] = new JObject { ["code"] = "not_found" } });
        return;
      }
      long length = new FileInfo(file).Length;
      long start = 0, end = length - 1;
      response.ContentType = MimeTypeMap.GetMimeType(Path.GetExtension(file));
      response.AddHeader("Accept-Ranges", "bytes");
      string range = request.Headers["Range"];
      if (range != null)
      {
        var match = Regex.Match(range, @"^bytes=(\d*)-(\d*)$");
        if (!match.Success || (match.Groups[1].Value == "" && match.Groups[2].Value == ""))
        {
          response.StatusCode = 416;
          response.AddHeader("Content-Range", $"bytes */{length}");
          return;
        }
        if (match.Groups[1].Value == "")
        {
          start = Math.Max(0, length - long.Parse(match.Groups[2].Value));
        }
        else
        {
          start = long.Parse(match.Groups[1].Value);
          if (match.Groups[2].Value != "")
          {
            end = Math.Min(end, long.Parse(match.Groups[2].Value));
          }
        }
        if (start >= length || start > end)
        {
          response.StatusCode = 416;
          response.AddHeader("Content-Range", $"bytes */{length}");
          return;
        }
        response.StatusCode = 206;
        response.AddHeader("Content-Range", $"bytes {start}-{end}/{length}");
      }
      response.ContentLength64 = end - start + 1;
      if (request.HttpMethod == "HEAD")
      {
        return;
      }
      using (var stream = File.OpenRead(file))
      {
        stream.Seek(start, SeekOrigin.Begin);
        var buffer = new byte[65536];
        long left = end - start + 1;
        int read;
        while (left > 0 && (read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0)
        {
          response.OutputStream.Write(buffer, 0, read);
          left -= read;
        }
      }
    }

    private void Record(string path, HttpListenerRequest request, HttpListenerResponse response)
    {
      string body;
      using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
      {
        body = reader.ReadToEnd();
      }
      var recorded = new JObject
      {
        ["received"] = DateTime.UtcNow,
        ["content_type"] = request.ContentType
      };
      if ((request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded"))
      {
        recorded["form"] = JObject.FromObject(ParseForm(body).ToDictionary(p => p.Key, p => p.Value.Count == 1 ? (object)p.Value[0] : p.Value));
      }
      else
      {
        recorded["body"] = body;
      }
      string file = LocalPath("posted" + path + ".json");
      if (file == null)
      {
        WriteJson(response, 400, new JObject { ["status"] = "ERROR", ["message"] = new JObject { ["code"] = "bad_path" } });
        return;
      }
      Directory.CreateDirectory(Path.GetDirectoryName(file));
      File.WriteAllText(file, recorded.ToString());
      WriteJson(response, 200, new JObject { ["status"] = "OK" });
    }

    private static void WriteJson(HttpListenerResponse response, int status, JObject body)
    {
      var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
      response.StatusCode = status;
      response.ContentType = "application/json";
      response.ContentLength64 = bytes.Length;
      response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    public void Dispose()
    {
      try
      {
        _listener.Stop();
        _listener.Close();
      }
      catch (Exception)
      {
      }
    }
  }
}
