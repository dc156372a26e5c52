/*
 * Declares the command-line options for the "launch" verb, which CommandLineParser treats as the
 * default verb because the second attribute argument is true; every option is optional.
 */
using CommandLine;

namespace IXRIVIA.CLI
{
    [Verb("launch", true, HelpText = "launches IXRIVIA Digital Signage")]
    class LaunchVerbOptions
    {
        [Option('p', "supervisor-pipe-name", Required = false, Default = null)]
        public string SupervisorPipeName { get; set; }

        [Option('t', "power-on-self-test", Required = false, Default = false)]
        public bool PowerOnSelfTest { get; set; }

        [Option('c', "cache-directory", Required = false, Default = null)]
        public string CacheDirectory { get; set; }
    }
}
