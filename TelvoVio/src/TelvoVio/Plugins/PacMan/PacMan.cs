/*
 * Runs the external deploy agent program for remote callers, and reads installed-package data from
 * the shared package manager. The three methods returned by QueryInvocableMethods are the entry
 * points. The redeploy and update calls each build an argument list and pass it to RunDeployAgent
 * on a background task. RunDeployAgent quotes each argument, starts the agent with its output
 * redirected and blocks until it exits. A static flag guarded by a lock lets only one agent
 * process run at a time across all instances, so an overlapping request throws instead of starting
 * a second agent.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IXRIVIA.Core;
using TelvoVio.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace TelvoVio.Plugins.PacMan
{
    class PacMan : IRasPlugin, IPlayerPackageManager
    {
        private readonly ILogger _logger;
        private readonly string _deployAgentPath;

        public PacMan(ILogger<PacMan> logger)
        {
            _logger = logger;
            // The agent path is made absolute once here and reused for every launch.
            _deployAgentPath = Path.GetFullPath(Path.Combine(PathResolver.IxriviaProgramFiles, "DeployAgent", "IXRIVIA.DeployAgent.exe"));
        }

        public string Name { get; } = "PacMan";

        public Version Version { get; } = new Version(1, 0, 0, 0);

        public IEnumerable<Delegate> QueryInvocableMethods()
        {
            // These are the delegates callers may invoke on this plugin, and each signature must
            // match the public method it wraps.
            return new Delegate[]
            {
                new Func<PackageManifestItem[]>(this.GetInstalledPackages),
                new Action<string, string, string, string, bool>(this.RedeployPackage),
                new Action(this.RunSignageUpdateService)
            };
        }

        /// <summary>
        /// Both fields are static, so the one-agent rule holds across every PacMan instance in the
        /// process. The lock makes checking and setting the flag a single step.
        /// </summary>
        private static readonly object _padlock = new object();
        private static volatile bool _running = false;

        /// <summary>
        /// Quotes one argument so a Windows-style command-line parser reads it back unchanged.
        /// Backslashes matter only right before a quote: a run of n backslashes before a quote
        /// becomes 2n+1 backslashes plus the quote. Example: say "hi" becomes "say \"hi\"", and
        /// C:\my dir\ becomes "C:\my dir\\".
        /// </summary>
        private static string QuoteArgument(string arg)
        {
            // A null or empty value still yields an explicit empty argument, so it does not vanish
            // from the joined command line.
            if (string.IsNullOrEmpty(arg))
                return "\"\"";
            // Arguments with no whitespace or quotes pass through unquoted, including any
            // backslashes they contain.
            if (arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
                return arg;

            var quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    quoted.Append('\\', backslashes * 2 + 1);
                    quoted.Append('"');
                }
                else
                {
                    quoted.Append('\\', backslashes);
                    quoted.Append(c);
                }
                backslashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote is not read as escaped.
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        private void RunDeployAgent(params string[] args)
        {
            lock (_padlock)
            {
                // A second call while an agent is running throws before any process starts. The
                // flag is released only in the finally block below.
                if (_running)
                    throw new Exception("IXRIVIA.DeployAgent is already running");
                _running = true;
            }

            try
            {
                var startInfo = new ProcessStartInfo
                {
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    FileName = _deployAgentPath,
                    Arguments = string.Join(" ", args.Select(QuoteArgument))
                };

                var proc = new Process
                {
                    StartInfo = startInfo,
                    EnableRaisingEvents = true
                };

                var stdOut = new StringBuilder();
                var stdErr = new StringBuilder();

                // Output is read asynchronously so the redirected pipes keep draining while
                // WaitForExit blocks.
                proc.OutputDataReceived += (sender, e) => { stdOut.Append(e.Data); };
                proc.ErrorDataReceived += (sender, e) => { stdErr.Append(e.Data); };

                proc.Start();
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
                proc.WaitForExit();
                proc.CancelOutputRead();
                proc.CancelErrorRead();
            }
            catch (Exception ex)
            {
                // The failure is logged and rethrown, so the surrounding task still ends faulted.
                _logger.LogWarning($"RunSignageUpdateService: failed to run IXRIVIA.DeployAgent.exe. Reason={ex.Message}");
                throw;
            }
            finally
            {
                // Clearing the flag in finally means a failed launch does not block every later
                // run.
                lock (_padlock)
                {
                    _running = false;
                }
            }
        }

        public PackageManifestItem[] GetInstalledPackages()
        {
            // This is assigned inside the callback and stays null if the callback never runs.
            PackageManifestItem[] packages = null;
            var packageManager = PackageManager.Instance;
            packageManager.DoProtectedWork(60000, () =>
            {
                packages = packageManager.GetInstalledPackages().ToArray();
            });
            return packages;
        }

        public void RedeployPackage(string notificationChannel, string playerUuid, string guid, string version, bool purgeDownloadedPackage)
        {
            _logger.LogInformation($"RedeployPackage: notificationChannel={notificationChannel}, playerUuid={playerUuid}, guid={guid}, version={version}, purgeDownloadedPackage={purgeDownloadedPackage}");

            // The agent runs in the background, so the caller returns before deployment finishes.
            // Its errors, including "already running", stay on the discarded task and never get to
            // the caller.
            Task.Factory.StartNew(() =>
            {
                // With purgeDownloadedPackage true the agent gets the eight fixed arguments
                // followed by --purge-existing. With false it gets only the eight.
                RunDeployAgent(new[]
                {
                    "deploy",
                    "--log-to-file",
                    "--log-rotate-maximum-age=-1w",
                    $"--notification-stream-channel={notificationChannel}",
                    $"--player-uuid={playerUuid}",
                    $"--package-guid={guid}",
                    $"--package-version={version}",
                    $"--redeploy",
                }.Concat(purgeDownloadedPackage ? new[] { $"--purge-existing" } : Array.Empty<string>()).ToArray());
            });
        }

        public void RunSignageUpdateService()
        {
            _logger.LogInformation("running signage update service");

            // Like RedeployPackage, this returns before the update runs. It shares the same
            // one-agent flag, so it throws inside the task if a deploy is still running.
            Task.Factory.StartNew(() =>
            {
                RunDeployAgent(
                    "update",
                    "--log-to-file",
                    "--log-rotate-maximum-age=-1w"
                );
            });
        }
    }
}
