/*
 * Installs the remote support tools. It copies an embedded zip archive into a shared prefetch
 * folder under common application data, extracts the program inside it and runs that program
 * hidden with its output redirected. Progress is reported at 0, 25, 50, 75 and 100 percent as the
 * copy, the extraction and the run finish. A nonzero exit code throws InstallerException, which
 * fails the whole install run.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading.Tasks;

namespace IXRIVIA.Installer.Steps
{
    class InstallRemoteSupportStep : Installer.IInstallStep
    {
        private static readonly ILogger _logger = Helpers.LogManager.Factory.CreateLogger<InstallRemoteSupportStep>();

        /// <summary>
        /// Shared machine-wide folder; the redistributable step writes into the same path, so file
        /// names there must not collide.
        /// </summary>
        private static readonly string _prefetchPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXRIVIA Media Network", "Prefetch", "Install");

        /// <summary>
        /// Embedded resource names are prefixed with the namespace of Program, so resource lookups
        /// are built from it.
        /// </summary>
        private static readonly string _packageNamespace = typeof(Program).Namespace;
        private static readonly Assembly _entryAssembly = typeof(Program).Assembly;

        public string Title => "installing IXRIVIA remote support tools";

        public int EstimatedSecondsRequired => 60;

        public Task Execute(Installer.IInstallStep.InstallStepProgress progressCallback)
        {
            return Task.Run(() =>
            {
                progressCallback(0);

                var extractorResource = _packageNamespace + ".Resources.TeamViewer.Extractor.zip";
                string tempFilePath = Path.Combine(_prefetchPath, "TeamViewer.Extractor.zip");

                if (!Directory.Exists(_prefetchPath))
                {
                    Directory.CreateDirectory(_prefetchPath);
                }

                // File.OpenWrite does not truncate, so a longer leftover file would keep trailing
                // bytes after the copy. Deleting it first makes the written file exactly the
                // resource.
                if (File.Exists(tempFilePath))
                {
                    _logger.LogInformation($"deleting un-expected target file '{tempFilePath}'");
                    File.Delete(tempFilePath);
                }

                // The name must match an embedded resource, and the stream's Length is read for
                // the log line before the copy.
                using (var resourceStream = _entryAssembly.GetManifestResourceStream(extractorResource))
                using (var fileStream = File.OpenWrite(tempFilePath))
                {
                    _logger.LogInformation($"copy resource ({resourceStream.Length} byte(s)) to prefetch path '{tempFilePath}'");
                    resourceStream.CopyTo(fileStream);
                }

                progressCallback(25);

                _logger.LogInformation($"extracting zip file '{tempFilePath}' to directory '{_prefetchPath}'");
                var exePath = Path.Combine(_prefetchPath, "TeamViewer.Extractor.exe");
                // ExtractToDirectory throws if any entry already exists in the target folder, so
                // the extractor left by an earlier run is deleted first.
                if (File.Exists(exePath))
                {
                    File.Delete(exePath);
                }
                ZipFile.ExtractToDirectory(tempFilePath, _prefetchPath);
                // The copied archive is removed once its contents are extracted.
                File.Delete(tempFilePath);

                progressCallback(50);

                // The registry flag is written before the extractor runs, so it stays set even if
                // the extractor later fails.
                Helpers.IxriviaRegistry.SetRegistryValue("InstallerInstalledTeamViewer", "true");

                _logger.LogInformation("executing TeamViewer extractor at " + exePath);
                var extractorProc = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        UseShellExecute = false,
                        RedirectStandardError = true,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                        FileName = exePath
                    }
                };

                extractorProc.Start();
                extractorProc.BeginOutputReadLine();
                extractorProc.BeginErrorReadLine();

                progressCallback(75);

                // Output and error are redirected and drained by the reads begun above, so a child
                // that fills either pipe buffer does not block and this wait returns.
                extractorProc.WaitForExit();
                _logger.LogInformation($"TeamViewer.Extractor.exe exited with code {extractorProc.ExitCode}");

                // The exception propagates out of the task and reaches the installer through Wait.
                if (extractorProc.ExitCode != 0)
                {
                    throw new Exceptions.InstallerException("failed to install IXRIVIA remote support tools; extractor returned with exit code " + extractorProc.ExitCode);
                }

                progressCallback(100);
            });
        }
    }
}
