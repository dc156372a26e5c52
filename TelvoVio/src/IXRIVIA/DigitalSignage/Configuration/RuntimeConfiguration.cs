/*
 * Exposes runtime settings as typed properties. Each property reads its string from
 * NamedValueCache on every access and converts it, with a built-in default for a missing value.
 * One instance is created lazily on the first read of Instance.
 */
using System;
using System.Collections.Generic;
using Serilog.Events;
using Newtonsoft.Json;

namespace IXRIVIA.DigitalSignage.Configuration
{
    internal class RuntimeConfiguration
    {
        public static RuntimeConfiguration Instance
            => _instance.Value;

        private RuntimeConfiguration()
        {
            // This space intentionally left blank.
        }

        
        /// <summary>
        /// The default of 26214400 bytes is 25 × 1024 × 1024, or 25 MiB. A stored value that is not
        /// a whole number makes long.Parse throw to the caller.
        /// </summary>
        public long MaxLogSizeBytes
            => long.Parse(NamedValueCache.Instance.GetValueOrDefault("max_log_size_bytes", "26214400"));

        public LogEventLevel RasLogLevel
        {
            get
            {
                // Names must match the enum member's case exactly. A digit string is also accepted
                // as the numeric value, for example "3" gives Warning. Anything else falls back to
                // Information.
                if (Enum.TryParse(
                        NamedValueCache.Instance.GetValueOrDefault("ras_log_level", nameof(LogEventLevel.Information)),
                        out LogEventLevel result))
                    return result;
                return LogEventLevel.Information;
            }
        }

        /// <summary>
        /// Only "true" in any letter case turns this on; any other value leaves it off.
        /// </summary>
        public bool DisableCleanmgr
            => NamedValueCache.Instance.GetValueOrDefault("disable_cleanmgr", "false").ToLower() == "true";

        /// <summary>
        /// Used only when reading or parsing the stored category list throws.
        /// </summary>
        public static readonly string[] DefaultSagesetCategoryList = new string[] {
            "Active Setup Temp Folders",
            "D3D Shader Cache",
            "Delivery Optimization Files",
            "Downloaded Program Files",
            "DownloadsFolder",
            "Internet Cache Files",
            "Language Pack",
            "Memory Dump Files",
            "Offline Pages Files",
            "Old ChkDsk Files",
            "Previous Installations",
            "Recycle Bin",
            "Service Pack Cleanup",
            "RetailDemo Offline Content",
            "Setup Log Files",
            "System error memory dump files",
            "System error minidump files",
            "Temporary Files",
            "Temporary Setup Files",
            "Temporary Sync Files",
            "Thumbnail Cache",
            "Update Cleanup",
            "Upgrade Discarded Files",
            "Windows Defender",
            "Windows Error Reporting Archive File",
            "Windows Error Reporting Queue Files",
            "Windows Error Reporting System Archive Files",
            "Windows Error Reporting System Queue Files",
            "Windows Error Reporting Files",
            "Windows ESD installation files",
            "Windows Upgrade Log Files"
        };

        public IEnumerable<string> SagesetCategoryList
        {
            get
            {
                try
                {
                    // A stored JSON null yields an empty list rather than the default. Malformed
                    // JSON, or any other exception, yields DefaultSagesetCategoryList.
                    return JsonConvert.DeserializeObject<string[]>(
                        NamedValueCache.Instance.GetValue("sageset_category_list"))
                        ?? Array.Empty<string>();
                }
                catch (Exception)
                {
                    return DefaultSagesetCategoryList;
                }
                
            }
        }

        /// <summary>
        /// Like DisableCleanmgr, only "true" in any letter case turns this on.
        /// </summary>
        public bool DisableUpdateAssistantAssassin
            => NamedValueCache.Instance.GetValueOrDefault("disable_update_assistant_assassin", "false").ToLower() == "true";

        private static readonly Lazy<RuntimeConfiguration> _instance
            = new Lazy<RuntimeConfiguration>(() => new RuntimeConfiguration());
    }
}
