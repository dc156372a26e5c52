using System;
using CommandLine;
using IXRIVIA.IPC.Contracts.Launcher.Commands;

namespace IXRIVIA.Launcher.CLI
{
    [Verb("terminate", HelpText = "forwards a terminate command to the running launcher")]
    internal class TerminateVerbOptions
    {
        /// <summary>
        /// The intent as written on the command line (signage, launcher or both, in any letter
        /// case).
        /// </summary>
        [Value(0, MetaName = "intent", Required = true, HelpText = "signage, launcher or both")]
        public string IntentName { get; set; }

        public TerminateIntent? Intent => Enum.TryParse<TerminateIntent>(IntentName, true, out var intent) ? intent : (TerminateIntent?)null;

        [Option('s', "session-id", Required = false, Default = null, HelpText = "the session whose launcher is told; every launcher when absent")]
        public int? SessionId { get; set; }
    }
}
