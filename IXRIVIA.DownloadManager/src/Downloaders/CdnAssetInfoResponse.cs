/*
 * Data shapes for the JSON body returned by the asset info endpoint, mapped by Newtonsoft.Json
 * property attributes. CdnAssetInfoResponse carries an overall status, an optional message code
 * and a list of AssetInfo entries. Each entry describes one stored variant of an asset: its name,
 * type, kind, location fields, timestamps, length, hash and free-form extended data.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXRIVIA.DownloadManager.Downloaders
{
    /// <summary>
    /// The JSON status string must name one of these members, or deserialization of the response
    /// fails.
    /// </summary>
    internal enum ApiStatus
    {
        OK, ERROR
    }

    internal class ApiMessage
    {
        [JsonProperty("code")] public string Code { get; set; }
    }
    
    public class AssetInfo
    {
        [JsonProperty("managed_id")] public string ManagedId { get; set; }

        [JsonProperty("name")] public string Name { get; set; }

        [JsonProperty("type")] public string Type { get; set; }

        [JsonProperty("kind")] public string Kind { get; set; }

        [JsonProperty("uuid")] public string Uuid { get; set; }

        [JsonProperty("arl")] public string Arl { get; set; }

        [JsonProperty("source")] public string Source { get; set; }

        [JsonProperty("created")] public long Created { get; set; }

        [JsonProperty("modified")] public long Modified { get; set; }

        [JsonProperty("accessed")] public long Accessed { get; set; }

        /// <summary>
        /// Nullable, so a null or absent deleted value deserializes without error.
        /// </summary>
        [JsonProperty("deleted")] public long? Deleted { get; set; }
        
        [JsonProperty("parent")] public string Parent { get; set; }
        
        /// <summary>
        /// Kept as a string; the downloader turns it into a byte count with Int64.Parse, which
        /// throws on a null or non-numeric value.
        /// </summary>
        [JsonProperty("length")] public string Length { get; set; }
        
        /// <summary>
        /// Compared with the lowercase hex SHA-256 of the downloaded bytes, so it only matches in
        /// that form.
        /// </summary>
        [JsonProperty("hash")] public string Hash { get; set; }

        [JsonProperty("scope")] public string Scope { get; set; }
        
        [JsonProperty("container")] public string Container { get; set; }
        
        /// <summary>
        /// Preferred download location; when it is empty the downloader uses Path instead.
        /// </summary>
        [JsonProperty("redirect")] public string Redirect { get; set; }
        
        [JsonProperty("extended")] public JObject Extended { get; set; }
        
        [JsonProperty("path")] public string Path { get; set; }
    }

    internal class CdnAssetInfoResponse
    {
        [JsonProperty("status")] public ApiStatus Status { get; set; }

        [JsonProperty("message")] public ApiMessage Message { get; set; }

        [JsonProperty("assets")] public List<AssetInfo> Assets { get; set; }
    }
}
