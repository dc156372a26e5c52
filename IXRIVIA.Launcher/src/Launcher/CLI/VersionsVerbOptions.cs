/*
 * Parses the versions verb in two stages. The outer verb only collects the words after "versions".
 * ParseVersionVerb then parses them again as one of three nested sub-verb types and returns the
 * exit code of the matching handler. Nothing is shared between the two stages except the raw
 * argument array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommandLine;

namespace IXRIVIA.Launcher.CLI
{
    /// <summary>
    /// The versions verb only gathers its sub-verb and arguments; ParseVersionVerb parses them.
    /// </summary>
    [Verb("versions", HelpText = "manages the registered signage versions: add <path> [version], use <version>, remove <version>")]
    internal class VersionsVerbOptions
    {
        /// <summary>
        /// Collects the sub-verb and its values so that the outer parse accepts them; the handlers
        /// get their options from the second parse of the raw args instead.
        /// </summary>
        [Value(0, MetaName = "verb", HelpText = "add, use or remove, and its arguments")]
        public IEnumerable<string> Arguments { get; set; }

        [Verb("add", HelpText = "registers the signage executable at path, under its file version unless one is given")]
        public class VersionsAddVerbOptions
        {
            [Value(0, MetaName = "path", Required = true)]
            public string Path { get; set; }

            [Value(1, MetaName = "version", Required = false, Default = null)]
            public System.Version Version { get; set; }
        }

        [Verb("use", HelpText = "makes version the current signage version")]
        public class VersionsUseVerbOptions
        {
            [Value(0, MetaName = "version", Required = true)]
            public System.Version Version { get; set; }
        }

        [Verb("remove", HelpText = "removes version; the current version cannot be removed")]
        public class VersionsRemoveVerbOptions
        {
            [Value(0, MetaName = "version", Required = true)]
            public System.Version Version { get; set; }
        }

        /// <summary>
        /// Parses the arguments after "versions" as one of its sub-verbs and returns the exit code
        /// of its handler; 1 on a parse error.
        /// </summary>
        public static int ParseVersionVerb(string[] args, Func<VersionsAddVerbOptions, int> add, Func<VersionsUseVerbOptions, int> use, Func<VersionsRemoveVerbOptions, int> remove)
        {
            // args is the full command line from Main. Skip(1) drops its first word, "versions",
            // so the sub-verb name comes first.
            return Parser.Default.ParseArguments<VersionsAddVerbOptions, VersionsUseVerbOptions, VersionsRemoveVerbOptions>(args.Skip(1))
                .MapResult(add, use, remove, errs => 1);
        }
    }
}
