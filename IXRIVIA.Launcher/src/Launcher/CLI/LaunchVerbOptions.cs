/*
 * Command-line options for the launcher's "launch" verb, bound by CommandLineParser; every option
 * is optional.
 */
using CommandLine;
using IXRIVIA.IPC.Contracts.Launcher.Commands;
using Serilog.Events;

namespace IXRIVIA.Launcher.CLI
{
    [Verb("launch", HelpText = "starts and supervises the signage, or forwards the launch to the launcher already running")]
    internal class LaunchVerbOptions
    {
        /// <summary>
        /// Without the option the intent is SupervisedLaunch; the value is matched against the
        /// LaunchIntent names.
        /// </summary>
        [Option('i', "intent", Required = false, Default = LaunchIntent.SupervisedLaunch, HelpText = "BootLaunch or SupervisedLaunch")]
        public LaunchIntent Intent { get; set; }

        /// <summary>
        /// Parsed as a System.Version, e.g. "1.2.3"; left null when absent.
        /// </summary>
        [Option('v', "signage-version", Required = false, Default = null, HelpText = "the signage version to launch; the effective version when absent")]
        public System.Version Version { get; set; }

        /// <summary>
        /// Nullable, so null marks that no session was given.
        /// </summary>
        [Option('s', "session-id", Required = false, Default = null, HelpText = "forward the launch to the launcher of this session")]
        public int? SessionId { get; set; }

        /// <summary>
        /// A Serilog level name; null when absent.
        /// </summary>
        [Option('l', "log-level", Required = false, Default = null, HelpText = "Verbose, Debug, Information, Warning, Error or Fatal")]
        public LogEventLevel? LogLevel { get; set; }
    }
}
