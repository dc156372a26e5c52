/*
 * Removes the HKLM\SOFTWARE\IXRIVIA key tree and offers the step only when that key is present.
 * Initialize must run first because it sets Available, Enabled and Selected, which otherwise stay
 * false. Both calls go through Registry.LocalMachine, the process's default registry view, so a
 * 32-bit process works on the redirected view.
 */
using System;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;
using Microsoft.Win32;

using IXRIVIA.Installer.Helpers;

namespace IXRIVIA.Uninstall.Uninstaller
{
    internal class RemoveIxriviaRegistryStep : IUninstallerStep
    {
        private static readonly ILogger _logger = LogManager.Factory.CreateLogger<RemoveIxriviaRegistryStep>();

        public string Title => "remove IXRIVIA registry";
        public bool Selected { get; set; }
        public bool Enabled { get; set; }
        public bool Available { get; set; }

        public bool RebootRequired => false;

        public Task Initialize()
        {
            return Task.Run(() =>
                                {
                                    // Opening the key only tests whether it exists. A missing key
                                    // yields null, which makes the step unavailable and
                                    // unselected.
                                    Available = Registry.LocalMachine.OpenSubKey("SOFTWARE\\IXRIVIA") != null;

                                    Enabled = true;

                                    Selected = Available;
                                });
        }

        public Task Execute()
        {
            return Task.Run(() =>
                                {
                                    try
                                    {
                                        // Passing false suppresses the missing-key exception, so a
                                        // key already gone since Initialize is not an error. Other
                                        // failures, such as access denied, are logged and
                                        // swallowed.
                                        Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\IXRIVIA", false);
                                        _logger.LogInformation("deleted HKLM\\SOFTWARE\\IXRIVIA");
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogWarning($"failed to delete HKLM\\SOFTWARE\\IXRIVIA: {ex.Message}");
                                    }
                                });
        }

        public string[] Messages { get; set; } = Array.Empty<string>();
    }
}
