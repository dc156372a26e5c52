using CefSharp;
using Newtonsoft.Json;
using IXRIVIA.Configuration;
using IXRIVIA.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IXRIVIA.DigitalSignage.Configuration
{
    /// <summary>
    /// Provides various configuration data for <b>IXRIVIA.Presenter</b>. Used chiefly as the runtime source of truth
    /// for configuration options that can be finely tuned via the <see cref="NamedValueCache"/>.
    /// </summary>
    class RuntimeConfiguration
    {
        private IReadOnlyList<AggressiveTopMostHideWindowExclusionRule> _aggressiveTopMostHideWindowExclusions;

        /// <summary>
        /// Provides singleton pattern access to the runtime configuration class.
        /// </summary>
        public static RuntimeConfiguration Instance => _instance.Value;

        /// <summary>
        /// Private constructor to force the use of singleton access through <see cref="RuntimeConfiguration.Instance"/>
        /// </summary>
        private RuntimeConfiguration()
        {
            try
            {
                SignageUsers = JsonConvert.DeserializeObject<List<string>>(NamedValueCache.Instance.GetValue("signage_users")) ?? new List<string>();
            }
            catch (Exception)
            {
                SignageUsers = Array.Empty<string>();
            }

            try
            {
                DedicatedUsers = JsonConvert.DeserializeObject<List<string>>(NamedValueCache.Instance.GetValue("dedicated_users")) ?? new List<string>();
            }
            catch (Exception)
            {
                DedicatedUsers = Array.Empty<string>();
            }
        }

        /// <summary>
        /// The API scheme, host and port as configured in the <see cref="NamedValueCache"/>, or a sane default
        /// if not configured.
        /// </summary>
        public string ApiBaseUrl => NamedValueCache.Instance.GetValue("base_url_api") ?? "https://papi.signage.example";

        /// <summary>
        /// The Signs Portal scheme, host and port as configured in the <see cref="NamedValueCache"/>, or a sane default
        /// if not configured.
        /// </summary>
        public string SignsBaseUrl => NamedValueCache.Instance.GetValue("base_url_signs") ?? "https://signs.signage.example";

        /// <summary>
        /// List of usernames having ability to terminate Presenter without a kill switch
        /// the kill switch applies to everyone else regardless of their username (allows anyone on the device to view content)
        /// </summary>
        public IReadOnlyList<String> SignageUsers { get; private set; }

        public IReadOnlyList<String> DedicatedUsers { get; private set; }

        /// <summary>
        /// The preferred username to run as on login, or `null` if no preference has been set.
        /// </summary>
        /// <remarks>
        /// In _most_ cases, the user running as the interactive user will always be preferred unless one is logged in
        /// that is [0] not a member of SignageUsers and [1] is the same as this value (if configured), regardless
        /// of other considerations.
        /// </remarks>
        public string TargetUser => NamedValueCache.Instance.GetValue("target_user");

        /// <summary>
        /// The URL to navigate to on startup. Defaults to `resource://bootstrap.html` (for IXRIVIA.Presenter), can be
        /// configured via the POST.
        /// </summary>
        /// <remarks>
        /// This can be configured via the POST, but the POST has to be PROPERLY VERSIONED!!! DO NOT set
        /// this to some arbitrary value and just assume that every version of the POST can handle it!
        /// </remarks>
        public string StartupUrl { get; set; }

        /// <summary>
        /// If set, the actual CEF cache directory will be deleted before initializing CEF and the flag will be
        /// automatically unset.
        /// </summary>
        /// <remarks>
        /// Deprecated. This used to be the only way to delete the CEF cache but the `reachspc` now supports deleting
        /// the cache as part of its `--factory-reset` functionality. Users should be encouraged to use `reachspc`
        /// rather than setting this directly in the name-value cache.
        /// </remarks>
        public bool ClearCefCacheOnRestart
        {
            get => NamedValueCache.Instance.GetValueOrDefault("clear_cef_cache_on_restart", "false").ToLower() == "true";
            set => NamedValueCache.Instance.DeleteValue("clear_cef_cache_on_restart");
        }

        /// <summary>
        /// The configured CEF log severity; defaults to <see cref="LogSeverity.Disable"/> if seeting not present.
        /// </summary>
        public LogSeverity CefLogSeverity
        {
            get => Enum.TryParse<LogSeverity>(NamedValueCache.Instance.GetValueOrDefault("cef_log_severity", "Disable"), out var severity) ? severity : LogSeverity.Disable;
        }

        /// <summary>
        /// The configured CEF log file output path, or `null` if not set.
        /// </summary>
        public string CefLogFilePath
        {
            get
            {
                var path = NamedValueCache.Instance.GetValueOrDefault("cef_log_file_path", null);
                if (!string.IsNullOrEmpty(path))
                {
                    return PathResolver.ExpandPathVariables(path);
                }

                return null;
            }
        }

        /// <summary>
        /// The key/value pairs passed to Chromium as command line flags. Defaults allow uploaded content to play
        /// without user interaction based on user gesture.
        /// </summary>
        public IReadOnlyDictionary<string, string> ChromiumFlags
        {
            get
            {
                try
                {
                    return JsonConvert.DeserializeObject<Dictionary<string, string>>(NamedValueCache.Instance.GetValue("chromium_flags"));
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// The default set of Chromium flags to be passed to the Chromium command line. Generally, do not
        /// recommend changing these, most or all them ***may*** alleviate driver bugs and other mishaps but
        /// should generally enhance the visual experience of presenting content.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> DefaultChromiumFlags = new Dictionary<string, string>
        {
            { "allow-insecure-localhost", null },
            { "ignore-gpu-blocklist", null },
            { "disable-gpu-driver-bug-workarounds", null },
            { "enable-gpu-rasterization", null },

            // https://developer.chrome.com/blog/autoplay/#using-web-audio
            { "autoplay-policy", "no-user-gesture-required" },
        };

        /// <summary>
        /// The maximum size a log file can grow to before truncating.
        /// </summary>
        public long MaxLogSizeBytes => long.Parse(NamedValueCache.Instance.GetValueOrDefault("max_log_size_bytes", (25 * 1024 * 1024).ToString()));

        /// <summary>
        /// <b>***FOR DEBUG USE ONLY***</b> Controls whether remote access to Chromium's API is available. This is a security
        /// risk (and will trigger a compliance hit). In general should NOT be enabled on production devices!
        ///
        /// If enabled, enables remote access on the configured port, on 127.0.0.1.
        /// </summary>
        public int CefRemoteDebuggingPort
        {
            get
            {
                var port = int.Parse(NamedValueCache.Instance.GetValueOrDefault("cef_remote_debugging_port", "0"));
                if (port >= 1024 && port <= 65535)
                    return port;
                return 0;
            }
        }

        /// <summary>
        /// Controls whether the <b>AGGRESSIVE TOP MOST</b> feature should be disabled.
        /// </summary>
        /// <remarks>
        /// By definition enabling this feature may touch OS-level window management APIs to affect the z-order
        /// of certain (or all) OS-level windows. As such there is additional risk to touching this logic (often
        /// times risks not ours because TeamViewer, NinjaRMM, ConnectWise *could* be unstable in the presence
        /// of our window management -- of which IXRIVIA has *no* control). If Digital Signage operators become
        /// aware of such instability this flag should be employed to disable the feature.
        /// </remarks>
        public bool AggressiveTopMostDisabled
        {
            get
            {
                return NamedValueCache.Instance.IsFeatureFlagEnabled("DisableAggressiveTopMost")
                    || NamedValueCache.Instance.GetValueOrDefault("disable_aggressive_topmost", "false").ToLower() == "true"
                    || NamedValueCache.Instance.GetValueOrDefault("disable_aggressive_window_mode", "false").ToLower() == "true";
            }
        }

        public AggressiveTopMostFlags AggressiveTopMostFlags
        {
            get => Enum.TryParse<AggressiveTopMostFlags>(NamedValueCache.Instance.GetValueOrDefault("aggressive_topmost_flags", "All"), out var flags) ? flags : AggressiveTopMostFlags.All;
        }

        /// <summary>
        /// Rules for which windows to exclude from all-hide operations (see: <see cref="AggressiveTopMostFlags.HideNonSignageWindows"/>)
        /// </summary>
        /// <remarks>
        /// This is configurable because we cannot account for all possibilities and there may be some business case
        /// of which we are unaware where we have to grant certain windows an exemption from our all-hide feature.
        /// </remarks>
        public IReadOnlyList<AggressiveTopMostHideWindowExclusionRule> AggressiveTopMostHideWindowExclusions
        {
            get
            {
                if (_aggressiveTopMostHideWindowExclusions == null)
                {
                    try
                    {
                        _aggressiveTopMostHideWindowExclusions = JsonConvert.DeserializeObject<List<AggressiveTopMostHideWindowExclusionRule>>(NamedValueCache.Instance.GetValue("aggressive_topmost_hide_window_exclusions")) ?? DefaultHideWindowExclusions;
                    }
                    catch
                    {
                        _aggressiveTopMostHideWindowExclusions = DefaultHideWindowExclusions;
                    }
                }

                return _aggressiveTopMostHideWindowExclusions;
            }
        }

        /// <summary>
        /// The default list of <see cref="AggressiveTopMostHideWindowExclusionRule"/> entries that will be used if not otherwise
        /// configured.
        /// </summary>
        public static readonly IReadOnlyList<AggressiveTopMostHideWindowExclusionRule> DefaultHideWindowExclusions = new[]
        {
            new AggressiveTopMostHideWindowExclusionRule()
            {
                Comment = "exclude windows from tv_w32.exe and tv_x64.exe processes",
                ExclusionType = HideWindowExclusionType.ByProcessName,
                Flags = HideWindowExclusionFlags.CaseInsensitive | HideWindowExclusionFlags.StartsWith,
                Test = "tv_",
            },
            new AggressiveTopMostHideWindowExclusionRule()
            {
                Comment = "exclude windows from TeamViewer.exe and TeamViewer_Service.exe processes",
                ExclusionType = HideWindowExclusionType.ByProcessName,
                Flags = HideWindowExclusionFlags.CaseInsensitive | HideWindowExclusionFlags.Contains,
                Test = "teamviewer",
            },
        };

        /// <summary>
        /// Controls whether <see cref="Helpers.ResolutionManager"/> is *explicitly* disabled.
        /// </summary>
        public bool DisableResolutionManager => NamedValueCache.Instance.IsFeatureFlagEnabled("DisableResolutionManager")
            || NamedValueCache.Instance.GetValueOrDefault("disable_resolution_manager", "false").ToLower() == "true";

        /// <summary>
        /// The admin pin to disable the digital signage application
        /// </summary>
        public string AdminPin => NamedValueCache.Instance.GetValue("admin_pin");

        private static readonly Lazy<RuntimeConfiguration> _instance
            = new Lazy<RuntimeConfiguration>(() => new RuntimeConfiguration());
    }
}
