/*
 * Removes the application's files during uninstall: the program files, storage and deployment
 * cache directories in that order, then the desktop shortcuts, all on one thread-pool task. Each
 * directory is emptied file by file before a recursive delete, so a locked file holds back only
 * itself. Anything that still cannot be deleted is handed to MoveFileEx for removal at the next
 * reboot. A successful schedule sets the flag that RebootRequired reports, so that value means
 * something only after Execute has finished.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Win32; 

using IXRIVIA.Core;

using IXRIVIA.Branding;

using IXRIVIA.Installer.Helpers;

using Environment = System.Environment;

namespace IXRIVIA.Uninstall.Uninstaller
{
    internal class RemoveFilesStep : IUninstallerStep
    {
        private static readonly ILogger _logger = LogManager.Factory.CreateLogger<RemoveFilesStep>();

        /// <summary>
        /// Flag passed to MoveFileEx; with a null destination it turns the move into a delete
        /// carried out when the system next starts.
        /// </summary>
        private const uint MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;

        /// <summary>
        /// Starts false and is set only to true, and only by a successful reboot schedule; a failed
        /// schedule leaves it unchanged.
        /// </summary>
        private bool _rebootRequired;

        /// <summary>
        /// SetLastError = true lets Marshal.GetLastWin32Error report the failure code after a false
        /// return.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, uint dwFlags);

        public string Title => "remove application files";

        public bool RebootRequired => _rebootRequired;

        public Task Initialize()
        {
            return Task.CompletedTask;
        }

        public Task Execute()
        {
            return Task.Run(() =>
                                {
                                    // program files
                                    DeleteDirectory(PathResolver.IxriviaProgramFiles);

                                    // storage
                                    DeleteDirectory(PathResolver.RootStoragePath);

                                    // deploymentCache
                                    DeleteDirectory(PathResolver.DeploymentCacheBase);                                    

                                    //then shortcuts
                                    DeleteDesktopShortcuts();


                                });
        }



        private void DeleteDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                _logger.LogInformation($"directory '{path}' does not exist; skipping");
                return;
            }

            _logger.LogInformation($"deleting directory '{path}'");

            // our goal is to delete everything if possible
            // but if files are in use then delete on next reboot

            var files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);

            // Deleting the files first means one file in use leaves the rest removed. Each failure
            // is scheduled on its own instead of stopping the loop.
            foreach (var file in files)
            {
                TryDeleteFile(file);
            }

            // With the files gone, this mainly removes the emptied folders. If anything is still
            // left, such as a locked file, it throws and the whole directory is scheduled too, so
            // a directory can be scheduled as well as files inside it.
            try
            {
                Directory.Delete(path, true);
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"could not fully remove '{path}'; [{ex.GetType().Name}]: {ex.Message}; scheduling for reboot delete");

                ScheduleDeleteOnReboot(path);
            }
        }

        private void TryDeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"could not delete '{path}'; [{ex.GetType().Name}]: {ex.Message}; scheduling for reboot delete");

                ScheduleDeleteOnReboot(path);
            }
        }

        private void ScheduleDeleteOnReboot(string path)
        {
            // this works for directories and files
            // but you'll need elevated permissions

            bool success = MoveFileEx(path, null, MOVEFILE_DELAY_UNTIL_REBOOT);

            if (success)
            {
                _logger.LogInformation($"scheduled '{path}' for deletion on next reboot");
                _rebootRequired = true;
            }
            else
            {
                _logger.LogError($"MoveFileEx failed for '{path}'; win32 error {Marshal.GetLastWin32Error()}");
            }
        }

        private void DeleteDesktopShortcuts()
        {
            var desktops = new[]
            {
                Environment.GetFolderPath( Environment.SpecialFolder.CommonDesktopDirectory ),
                Environment.GetFolderPath( Environment.SpecialFolder.DesktopDirectory )
            };

            // The all-users desktop and the current user's desktop are searched, and each folder
            // is handled on its own.
            foreach (var desktop in desktops)
            {
                // GetFolderPath answers "" for a desktop folder that does not exist.
                if (!Directory.Exists(desktop))
                {
                    continue;
                }

                var title = BrandingManager.Instance.GetTitle();

                // Only top-level files that start with the title are matched. For a title of Demo,
                // both Demo.lnk and Demo Tools.lnk are removed, while Tools Demo.lnk is kept.
                var searchPattern = $"{title}*.lnk";

                foreach (var file in Directory.GetFiles(desktop, searchPattern))
                {
                    _logger.LogInformation($"deleting desktop shortcut '{file}'");
                    TryDeleteFile(file);
                }
            }
        }

        public string[] Messages { get; set; } = Array.Empty<string>();
        public bool Selected { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public bool Available { get; set; } = true;
    }
}
