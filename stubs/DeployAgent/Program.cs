// Stand-in for IXRIVIA.DeployAgent.exe, the product's package deployment program, which is not part
// of this source. It deploys nothing: it appends the command line it was given, one line a run, to
// commandlines.log beside itself, prints it, and exits 0.
using System;
using System.IO;

namespace IXRIVIA.DeployAgent
{
    static class Program
    {
        static int Main(string[] args)
        {
            var line = $"{DateTime.UtcNow:O} {string.Join(" ", args)}";
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "commandlines.log"), line + Environment.NewLine);
            Console.WriteLine(line);
            return 0;
        }
    }
}
