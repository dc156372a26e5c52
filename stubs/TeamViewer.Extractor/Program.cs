// Stand-in for TeamViewer.Extractor.exe, the remote support tool's installer that the installer's
// InstallRemoteSupportStep extracts from TeamViewer.Extractor.zip and runs. The tool itself can't
// be had: this records where it was run from and with what, and exits 0 as a finished install.
using System;
using Microsoft.Win32;

namespace TeamViewerExtractorStub
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Console.WriteLine("TeamViewer.Extractor stand-in: " + string.Join(" ", args));
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\TeamViewer"))
            {
                key.SetValue("RanFrom", AppDomain.CurrentDomain.BaseDirectory);
                key.SetValue("Arguments", string.Join(" ", args));
            }
            return 0;
        }
    }
}
