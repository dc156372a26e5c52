/*
 * Exposes launcher settings that are read from the named-value cache once, when the lazily built
 * singleton is first used. The API and sign base URLs, the two user lists and the target user are
 * fixed after construction. The startup URL and the explorer and power-profile flags stay
 * settable. The log size limit is read again from the cache on every access.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IXRIVIA.DigitalSignage.Configuration
{
    class RuntimeConfiguration
    {
        /// <summary>
        /// Lazy defers the constructor, and with it every cache read, until Instance is first
        /// touched. Lazy's default mode also runs the constructor only once across threads.
        /// </summary>
        static readonly Lazy<RuntimeConfiguration> _instance = 
            new Lazy<RuntimeConfiguration>(() => new RuntimeConfiguration());

        public static RuntimeConfiguration Instance => _instance.Value;

        public string ApiBaseUrl { get; private set; }

        public string SignsBaseUrl { get; private set; }

        public IReadOnlyList<string> SignageUsers { get; private set; }

        public IReadOnlyList<string> DedicatedUsers { get; private set; }

        public string TargetUser { get; private set; }

        public string StartupUrl { get; set; }

        public bool ShouldManageExplorer { get; set; }

        public bool ShouldManagePowerProfile { get; set; }
        
        /// <summary>
        /// Parsed on each read, so a changed max_log_size_bytes key takes effect without a restart.
        /// A missing or empty key falls back to the default, while non-numeric text makes
        /// long.Parse throw FormatException.
        /// </summary>
        public long MaxLogSizeBytes => long.Parse(NamedValueCache.Instance
            .GetValueOrDefault("max_log_size_bytes", "26214400"));
        private RuntimeConfiguration()
        {
            // Only a null from the cache, meaning the key is absent, selects the built-in default.
            // An empty string is kept as is, unlike with GetValueOrDefault.
            this.ApiBaseUrl = NamedValueCache.Instance.GetValue("base_url_api") ?? "https://papi.signage.example";
            this.SignsBaseUrl = NamedValueCache.Instance.GetValue("base_url_signs") ?? "https://signs.signage.example";

            // The key holds a JSON array of strings. A missing key or malformed JSON throws inside
            // the try and leaves an empty list.
            try { this.SignageUsers = JsonConvert.DeserializeObject<List<string>>(NamedValueCache.Instance.GetValue("signage_users")); } catch (Exception ex) { this.SignageUsers = new List<string>(); }
            try { this.DedicatedUsers = JsonConvert.DeserializeObject<List<string>>(NamedValueCache.Instance.GetValue("dedicated_users")); } catch (Exception ex) { this.DedicatedUsers = new List<string>(); }
            // There is no default here, so TargetUser is null when the key is absent.
            this.TargetUser = NamedValueCache.Instance.GetValue("target_user");

            var dontTerminateExplorerString = NamedValueCache.Instance.GetValueOrDefault("dont_terminate_explorer", "false");
            // Only the text "true" in any casing turns management off. "1", "yes" or any other
            // text leaves ShouldManageExplorer true.
            bool dontTerminateExplorer = dontTerminateExplorerString.ToLower() == "true";
            this.ShouldManageExplorer = !dontTerminateExplorer;

            var doNotManagePowerString = NamedValueCache.Instance.GetValueOrDefault("dont_manage_power", "false");
            bool doNotManagePower = doNotManagePowerString.ToLower() == "true";
            this.ShouldManagePowerProfile = !doNotManagePower;
        }
    }
}
