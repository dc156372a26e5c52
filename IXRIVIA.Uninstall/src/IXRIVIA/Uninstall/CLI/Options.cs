using System.Collections.Generic;

using CommandLine;

namespace IXRIVIA.Uninstall.CLI
{
    /// <summary>
    /// Command-line options of the uninstaller. Naming steps skips the step selection dialog.
    /// </summary>
    internal class Options
    {
        [Option("steps", Separator = ',', HelpText = "class names of the uninstall steps to run without the selection dialog, e.g. --steps RemoveFilesStep,UnpublishProductStep")]
        public IEnumerable<string> Steps { get; set; }
    }
}
