// Stand-in for VC_redist.x86.exe, the Microsoft Visual C++ x86 runtime installer that the
// installer's InstallVcRedistStep runs with "/q /norestart". It has no runtime to install: it
// records the install where the real one does (the VC runtime's registry key) and exits 0.
using System;
using Microsoft.Win32;

namespace VCRedistStub
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Console.WriteLine("VC_redist.x86 stand-in: " + string.Join(" ", args));
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86"))
            {
                key.SetValue("Installed", 1, RegistryValueKind.DWord);
                key.SetValue("Version", "v" + typeof(Program).Assembly.GetName().Version);
            }
            return 0;
        }
    }
}
