/*
 * A single install step that seeds the NamedValueCache defaults and copies the player settings
 * from the command-line options into it, reporting progress at 0, 50 and 100. A null from GetValue
 * counts as a missing key. Signage users and the UUID are written only when given, so a rerun
 * without them keeps the stored values. A malformed named value throws an InstallerException out
 * of the task; entries before it have already been written.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using IXRIVIA.Installer.CLI;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace IXRIVIA.Installer.Steps
{
    /// <summary>
    /// Writes the options that configure the player into the NamedValueCache: the signage users,
    /// the player's UUID (`--set-uuid`) and each `--set-named-value key:value`; the signs portal's
    /// address is seeded when missing, like the API address.
    /// </summary>
    class ConfigureSoftwareSettingsStep : Installer.IInstallStep
    {
        private static readonly ILogger _logger = Helpers.LogManager.Factory.CreateLogger<ConfigureSoftwareSettingsStep>();

        private readonly Options _options;

        public ConfigureSoftwareSettingsStep(Options options)
        {
            _options = options;
        }

        public string Title => "configuring IXRIVIA Digital Signage settings";

        public int EstimatedSecondsRequired => 1;

        public Task Execute(Installer.IInstallStep.InstallStepProgress progressCallback)
        {
            return Task.Run(() =>
            {
                progressCallback(0);

                // Only a missing key is seeded; an existing value, even an empty one, is kept.
                if (NamedValueCache.Instance.GetValue("base_url_signs") == null)
                {
                    _logger.LogInformation("NamedValueCache key `base_url_signs` not found; setting to default value");
                    NamedValueCache.Instance.SetValue("base_url_signs", Configuration.BASE_URL_SIGNS);
                }

                // A null or empty user list leaves any stored list as it is.
                if (_options.SignageUsers != null && _options.SignageUsers.Any())
                {
                    _logger.LogInformation($"setting signage users: {string.Join(", ", _options.SignageUsers)}");
                    // Stored as a JSON array string, so a user name with a comma stays one entry.
                    NamedValueCache.Instance.SetValue("signage_users", JsonConvert.SerializeObject(_options.SignageUsers));
                }

                if (!string.IsNullOrEmpty(_options.SetUUID))
                {
                    _logger.LogInformation($"setting player uuid to '{_options.SetUUID}'");
                    NamedValueCache.Instance.SetValue("player_uuid", _options.SetUUID);
                }

                progressCallback(50);

                // No `--set-named-value` options gives a null list, which is treated as empty.
                foreach (var namedValue in _options.SetNamedValue ?? Enumerable.Empty<string>())
                {
                    // the value may itself hold colons (e.g. an address): only the first one separates
                    var separator = namedValue.IndexOf(':');
                    // Catches both a missing colon (-1, e.g. "abc") and an empty key (0, e.g.
                    // ":abc"); "k:" passes and stores an empty value under "k".
                    if (separator < 1)
                    {
                        throw new Exceptions.InstallerException($"invalid named value '{namedValue}'; expected 'key:value'");
                    }

                    var key = namedValue.Substring(0, separator);
                    _logger.LogInformation($"setting named value '{key}'");
                    // For "a:b:c", the separator is at 1, so the key is "a" and the value is
                    // "b:c".
                    NamedValueCache.Instance.SetValue(key, namedValue.Substring(separator + 1));
                }

                progressCallback(100);
            });
        }
    }
}
