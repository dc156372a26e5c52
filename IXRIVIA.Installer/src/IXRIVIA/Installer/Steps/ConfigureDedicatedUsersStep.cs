using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using IXRIVIA.Installer.CLI;
using System.Linq;
using System.Threading.Tasks;

namespace IXRIVIA.Installer.Steps
{
    /// <summary>
    /// Records the dedicated signage accounts (`--dedicated-users`) as the NamedValueCache key
    /// `dedicated_users`. When one of them logs on, the launcher finds it there and makes itself that
    /// account's shell; the uninstaller reads the same key to give them back explorer.exe.
    /// </summary>
    class ConfigureDedicatedUsersStep : Installer.IInstallStep
    {
        private static readonly ILogger _logger = Helpers.LogManager.Factory.CreateLogger<ConfigureDedicatedUsersStep>();

        private readonly Options _options;

        public ConfigureDedicatedUsersStep(Options options)
        {
            _options = options;
        }

        public string Title => "configuring dedicated signage users";

        public int EstimatedSecondsRequired => 1;

        public Task Execute(Installer.IInstallStep.InstallStepProgress progressCallback)
        {
            return Task.Run(() =>
            {
                progressCallback(0);

                var users = _options.DedicatedUsers.ToArray();
                _logger.LogInformation($"setting dedicated users: {string.Join(", ", users)}");
                NamedValueCache.Instance.SetValue("dedicated_users", JsonConvert.SerializeObject(users));

                progressCallback(100);
            });
        }
    }
}
