/*
 * Maps file extensions to MIME types for response headers, using a JSON map taken from the
 * named-value cache or, if that is empty, from an embedded resource. The table is built once and
 * compared case-insensitively, and unknown extensions fall back to "application/octet-stream".
 */
using Newtonsoft.Json;
using IXRIVIA.Core;
using IXRIVIA.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace IXRIVIA.CEF.Schemes
{
    internal static class Mimetypes
    {
        private static readonly Lazy<IDictionary<string, string>> _mimetypes = new Lazy<IDictionary<string, string>>(BuildMappings);

        private static IDictionary<string, string> BuildMappings()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            string mimetypeMapJson = NamedValueCache.Instance.GetValueOrDefault("mimetype_map", null);
            if (string.IsNullOrEmpty(mimetypeMapJson))
            {
                try
                {
                    using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("IXRIVIA.Resources.json.mimetypes.json"))
                    using (var reader = new StreamReader(stream))
                    {
                        mimetypeMapJson = reader.ReadToEnd();
                        NamedValueCache.Instance.SetValue("mimetype_map_default", mimetypeMapJson, isPersistent: true);
                    }
                }
                catch (Exception)
                {
                    //no file found
                }
            }

            // If neither source yields any text, "{}" gives an empty map and every lookup takes
            // the fallback.
            foreach (var entry in JsonConvert.DeserializeObject<Dictionary<string, string>>(mimetypeMapJson ?? "{}") ?? new Dictionary<string, string>())
            {
                map.Add(entry.Key, entry.Value);
            }

            // Add reverse mappings
            foreach (var entry in map.ToList())
            {
                // Each type also becomes a key that maps back to its extension, so ".mp4" to
                // "video/mp4" adds "video/mp4" to ".mp4"; when several extensions share a type,
                // the first one enumerated keeps the reverse entry.
                if (!map.ContainsKey(entry.Value))
                    map.Add(entry.Value, entry.Key);
            }

            return map;
        }

        public static string GetMimeType(string extension)
        {
            if (extension == null)
                throw new ArgumentNullException(nameof(extension));

            // Accepts "mp4" or ".mp4", so FileInfo.Extension values, which include the dot, pass
            // through unchanged.
            if (!extension.StartsWith("."))
                extension = "." + extension;

            if (!_mimetypes.Value.TryGetValue(extension, out var result))
                return "application/octet-stream";

            return result;
        }
    }
}
