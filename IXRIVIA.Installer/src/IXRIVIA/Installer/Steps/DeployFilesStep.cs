using IXRIVIA.Core;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace IXRIVIA.Installer.Steps
{
    /// <summary>
    /// Copies the product's files from the payload folder that ships beside the installer into the
    /// program folder: the launcher and the uninstaller at its root, the Presenter under its version,
    /// `RAS` for the admin service and `DeployAgent`. Files already there are overwritten.
    /// </summary>
    class DeployFilesStep : Installer.IInstallStep
    {
        private static readonly ILogger _logger = Helpers.LogManager.Factory.CreateLogger<DeployFilesStep>();

        private static readonly Assembly _entryAssembly = typeof(Program).Assembly;

        /// <summary>
        /// The folder the payload is copied from: `payload` beside the installer.
        /// </summary>
        private static readonly string PayloadPath = Path.Combine(Path.GetDirectoryName(_entryAssembly.Location), "payload");

        public string Title => "deploying IXRIVIA Digital Signage files";

        public int EstimatedSecondsRequired => 10;

        public Task Execute(Installer.IInstallStep.InstallStepProgress progressCallback)
        {
            return Task.Run(() =>
            {
                progressCallback(0);

                var targetPath = PathResolver.IxriviaProgramFiles;

                if (!Directory.Exists(PayloadPath))
                {
                    throw new Exceptions.InstallerException($"failed to deploy files; payload folder '{PayloadPath}' not found");
                }

                var files = Directory.GetFiles(PayloadPath, "*", SearchOption.AllDirectories);
                _logger.LogInformation($"copying {files.Length} file(s) from '{PayloadPath}' to '{targetPath}'");

                for (var i = 0; i < files.Length; ++i)
                {
                    var relativePath = files[i].Substring(PayloadPath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    var targetFile = Path.Combine(targetPath, relativePath);

                    Directory.CreateDirectory(Path.GetDirectoryName(targetFile));
                    _logger.LogDebug($"copying '{relativePath}'");
                    File.Copy(files[i], targetFile, true);

                    progressCallback((i + 1) * 100 / files.Length);
                }

                progressCallback(100);
            });
        }
    }
}
