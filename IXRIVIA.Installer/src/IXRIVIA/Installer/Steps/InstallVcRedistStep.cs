/*
 * Copies an embedded redistributable installer into the shared prefetch folder, runs it hidden
 * with fixed arguments and waits for it to exit. Progress is reported at 0, 33, 66 and 100 percent
 * around the copy and the run. The exit code is written to the log.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace IXRIVIA.Installer.Steps
{
    class InstallVcRedistStep : Installer.IInstallStep
    {
        private static readonly ILogger _logger = Helpers.LogManager.Factory.CreateLogger<InstallVcRedistStep>();
		
        /// <summary>
        /// Same folder as the remote support step; the directory is created on demand if absent.
        /// </summary>
        private static readonly string _prefetchPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXRIVIA Media Network", "Prefetch", "Install");

        private static readonly string _packageNamespace = typeof(Program).Namespace;
        private static readonly Assembly _entryAssembly = typeof(Program).Assembly;

        public string Title => "installing Microsoft Visual C++ re-distributable";

        public int EstimatedSecondsRequired => 10;

        public Task Execute(Installer.IInstallStep.InstallStepProgress progressCallback)
        {
            return Task.Run(() =>
            {
                progressCallback(0);

                // The resource name is the Program namespace plus the path under Resources. It
                // must name an embedded resource, or the copy below fails.
                var vcRedistResource = _packageNamespace + ".Resources.VC_redist.x86.exe";
                var tempFilePath = Path.Combine(_prefetchPath, "VC_redist.x86.exe");

                if (!Directory.Exists(_prefetchPath))
                {
                    Directory.CreateDirectory(_prefetchPath);
                }

                // Deleted first because File.OpenWrite does not truncate an existing file. A stale
                // longer copy would otherwise leave trailing bytes after the new content.
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }

                _logger.LogInformation($"extracting resource '{vcRedistResource}' to {_prefetchPath}");
                using (Stream input = _entryAssembly.GetManifestResourceStream(vcRedistResource))
                using (Stream output = File.OpenWrite(tempFilePath))
                {
                    input.CopyTo(output);
                }

                progressCallback(33);

                _logger.LogInformation("executing VC redist installer at " + tempFilePath);
                var vcRedistProc = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        UseShellExecute = false,
                        RedirectStandardError = true,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                        FileName = tempFilePath,
                        Arguments = "/q /norestart"
                    }
                };

                vcRedistProc.Start();
                // Output and error are redirected: both are drained, so a child that fills either
                // pipe buffer does not block the wait below.
                vcRedistProc.BeginOutputReadLine();
                vcRedistProc.BeginErrorReadLine();
                // Reported once the process is running and before the wait, so watchers see 66
                // percent while the child executes.
                progressCallback(66);
                vcRedistProc.WaitForExit();
                
                _logger.LogInformation($"VC_redist.x86.exe exited with code {vcRedistProc.ExitCode}");

                progressCallback(100);
            });
        }
    }
}
