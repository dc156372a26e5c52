/*
 * Decides whether a local path may be served or written by checking it against a list of allowed
 * roots, which is loaded once on first use.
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
    internal static class FilesystemAccess
    {
        /// <summary>
        /// Lazy builds the list on first access and keeps it, so later changes to the cache are not
        /// picked up while the process runs.
        /// </summary>
        private static readonly Lazy<IList<string>> _fsWhitelist = new Lazy<IList<string>>(GetFsWhitelistEntries);

        private static IList<string> GetFsWhitelistEntries()
        {
            string fsWhitelistJson = NamedValueCache.Instance.GetValueOrDefault("fs_whitelist", null);
            if (string.IsNullOrEmpty(fsWhitelistJson))
            {
                try
                {
                    // Used only when the cache holds no "fs_whitelist" value; the embedded default
                    // is then stored under "fs_whitelist_default", a different key from the one
                    // read above.
                    using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("IXRIVIA.Resources.json.fs_whitelist.json"))
                    using (var reader = new StreamReader(stream))
                    {
                        fsWhitelistJson = reader.ReadToEnd();
                        NamedValueCache.Instance.SetValue("fs_whitelist_default", fsWhitelistJson, isPersistent: true);
                    }
                }
                catch (Exception)
                {
                    //no file found
                }
            }

            var entries = JsonConvert.DeserializeObject<List<string>>(fsWhitelistJson);
            // Entries get the same variable expansion that FileCustomScheme applies to request
            // paths, so both sides are compared in expanded form.
            return entries.Select(PathResolver.ExpandPathVariables).ToList();
        }

        public static bool IsFilesystemAccessAllowed(string path)
        {
            foreach (var whitelistEntry in _fsWhitelist.Value)
            {
                //greenlight only subpaths of the whitelisted entries
                if (path.IsSubPathOf(whitelistEntry))
                    return true;
            }
            // An empty list grants nothing.
            return false;
        }
    }
}
