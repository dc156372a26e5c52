/*
 * Options for the launcher's "post" verb, which needs the signage version to test.
 */
using CommandLine;

namespace IXRIVIA.Launcher.CLI
{
    [Verb("post", HelpText = "power-on self test: starts a signage version and waits for its keep-alive")]
    internal class PostVerbOptions
    {
        [Option('v', "signage-version", Required = true, HelpText = "the signage version to test")]
        public System.Version Version { get; set; }
    }
}
