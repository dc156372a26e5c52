/*
 * Removes TeamViewer from the machine as one uninstaller step. Initialize runs on a worker task
 * and sets Available, Enabled and Selected from the TeamViewer ClientID registry value, the
 * install folder and an alias.key file. Execute extracts an embedded batch file into a random temp
 * folder and passes that folder to TryUninstallTeamViewer. That method escalates in a fixed order:
 * MSI products found through WMI, running processes, registry uninstall entries, a leftover
 * uninstall.exe, the service, the install folder and finally the batch file. Most stages log and
 * swallow their own failures so the later stages still run.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using IXRIVIA.Installer.Helpers;
using IXRIVIA.Uninstaller.Helpers;
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace IXRIVIA.Uninstall.Uninstaller
{
    /// <summary>
    /// Uses manual TeamViewer uninstallation approach
    /// </summary>
    internal class RemoveTeamViewerStep : IUninstallerStep
    {
        private readonly ILogger _logger = LogManager.Factory.CreateLogger<RemoveTeamViewerStep>();

        /// <summary>
        /// Read under both the 32-bit and 64-bit registry views by
        /// GetInstalledProgramsFromRegistry, so entries from either bitness are found.
        /// </summary>
        private readonly string UninstallRegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Prefers the ProgramFiles folder over ProgramFilesX86 and yields null when neither has a
        /// TeamViewer folder. Because it is Lazy, the path is computed once on first use (normally
        /// in Initialize) and cached. Later code therefore rechecks Directory.Exists instead of
        /// trusting that the folder is still there.
        /// </summary>
        private readonly Lazy<string> TeamViewerBasePath = new Lazy<string>(() =>
        {
            string teamViewerBasePath = null;
            if (Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TeamViewer")))
            {
                teamViewerBasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TeamViewer");
            }
            else if (Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "TeamViewer")))
            {
                teamViewerBasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "TeamViewer");
            }
            return teamViewerBasePath;
        });

        public string Title
        {
            get
            {
                return "remove remote support tools";
            }
        }
        /// <summary>
        /// Starts as an empty array and is not filled anywhere in this class.
        /// </summary>
        public string[] Messages { get; set; } = new string[] { };
        public bool Selected { get; set; }
        public bool Enabled { get; set; }
        public bool Available { get; set; }
        /// <summary>
        /// Always false: nothing this step does asks the caller for a reboot.
        /// </summary>
        public bool RebootRequired { get { return false; } }

        /// <summary>
        /// The three flags form a chain, each requiring the one before it. Example: ClientID
        /// present but no TeamViewer folder gives Available true, Enabled false and Selected false.
        /// Selected further needs alias.key inside the base path.
        /// </summary>
        public Task Initialize()
        {
            return Task.Run(() =>
            {
                // A null or empty id means TeamViewer is treated as not installed, and neither of
                // the later flags can become true.
                var deviceId = GetTeamViewerDeviceId();
                Available = !string.IsNullOrEmpty(deviceId);
                Enabled = Available && !string.IsNullOrEmpty(TeamViewerBasePath.Value);
                Selected = Enabled && File.Exists(Path.Combine(TeamViewerBasePath.Value, "alias.key"));
            });
        }
        /// <summary>
        /// Must run after Initialize has no hard dependency, but TryUninstallTeamViewer expects the
        /// batch file written here to exist in tempPath. Any exception in this sequence is logged
        /// and the task still completes normally. A failure before the final Delete leaves the temp
        /// folder behind.
        /// </summary>
        public Task Execute()
        {
            return Task.Run(() =>
            {
                try
                {
                    // GetRandomFileName gives a fresh name, so the batch file is written into a
                    // new, empty directory and cannot collide with an earlier run.
                    var tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                    _logger.LogInformation("Using temp path " + tempPath);
                    Directory.CreateDirectory(tempPath);

                    _logger.LogInformation("extracting IXRIVIA_Edited_Uninstall_TeamViewer.bat to " + tempPath);
                    var batFileName = Path.Combine(tempPath, "IXRIVIA_Edited_Uninstall_TeamViewer.bat");
                    // The manifest resource name must match the embedded file exactly, or
                    // GetManifestResourceStream returns null and the copy below fails into the
                    // catch.
                    var resourceName = "IXRIVIA.Uninstall.Resources.IXRIVIA_Edited_Uninstall_TeamViewer.bat";
                    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                    {
                        using (var fileStream = File.OpenWrite(batFileName))
                        {
                            stream.CopyTo(fileStream);
                        }
                    }

                    // The batch file is run from this folder near the end of
                    // TryUninstallTeamViewer, so the folder is deleted only after that method
                    // returns.
                    TryUninstallTeamViewer(tempPath);

                    _logger.LogInformation("recursively deleting temp path " + tempPath);
                    Directory.Delete(tempPath, true);
                }
                catch (Exception ex)
                {
                    _logger.LogError($"failed to uninstall TeamViewer; [{ex.GetType().Name}]: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Returns the ClientID value as text, or null when the key, the value or registry access
        /// is missing. Initialize uses it only to test for presence.
        /// </summary>
        private static string GetTeamViewerDeviceId()
        {
            try
            {
                // If the key is missing, teamViewerKey is null and the dereference throws. The catch
                // then turns this into a null result, meaning "not installed".
                using (RegistryKey teamViewerKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\TeamViewer", false))
                {
                    return teamViewerKey.GetValue("ClientID")?.ToString();
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Uninstalls through the cached MSI package path reported by WMI. /qn runs it with no UI.
        /// The wait is capped at 5 minutes (300000 ms), after which the process is killed. All
        /// errors are logged rather than thrown, so one failing product does not stop the next.
        /// </summary>
        private void TryUninstallWin32Product(Win32Product product)
        {
            _logger.LogInformation($"attempting un-install of Win32Product; {product}");
            var invocation = $"/qn /uninstall {product.LocalPackage}";
            try
            {
                var startInfo = new ProcessStartInfo("msiexec", invocation)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    Verb = "runas",
                };

                var process = Process.Start(startInfo);
                var processId = process.Id;
                _logger.LogInformation($"started process {processId} with invocation 'msiexec {invocation}'; waiting 5 minutes for exit");
                if (process.WaitForExit((int)TimeSpan.FromMinutes(5).TotalMilliseconds))
                {
                    _logger.LogInformation($"process {processId} exited with return code {process.ExitCode}");
                    // A non-zero exit code is only logged, cast to Win32ErrorCode and mapped to
                    // text. The caller carries on either way.
                    if (process.ExitCode != 0)
                    {
                        var win32Error = (Win32ErrorCode)process.ExitCode;
                        _logger.LogWarning($"un-install returned a non-success error code; {win32Error} ({(int)win32Error}): {Win32ErrorCodeMap.Win32ErrorToString(process.ExitCode)}");
                    }
                }
                else
                {
                    _logger.LogWarning($"process {processId} did not exit after 5 minutes; forcibly terminating process now");
                    process.Kill();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"an exception occurred while uninstalling '{product.Name}'; exception={ex}");
            }
        }
        /// <summary>
        /// Handles one registry uninstall entry in one of two recognised forms and logs anything
        /// else. Entries without a DisplayName are skipped before any work is done.
        /// </summary>
        private void TryUninstallRegistryInstalledProgram(RegistryInstalledProgram program)
        {
            if (string.IsNullOrEmpty(program.DisplayName))
            {
                return;
            }
            _logger.LogInformation($"Attempting un-install of RegistryInstalledProgram; {program}");
            // Matches only the whole string "msiexec.exe /I{GUID}", ignoring case. Group 1
            // captures the GUID without braces.
            const string invocationRegex = @"^msiexec\.exe \/I{([a-zA-Z0-9-]+)}$";
            string productCode = null;
            var matches = Regex.Matches(program.UninstallString, invocationRegex, RegexOptions.IgnoreCase);
            // Groups.Count is 2 on a match: group 0 is the whole string and group 1 is the GUID.
            if (matches.Count > 0 && matches[0].Groups.Count == 2)
            {
                productCode = matches[0].Groups[1].Value;
            }

            // msiexec.exe /I{A8F39EA8-1DED-493C-AFED-5736491E3ED0}
            if (!string.IsNullOrEmpty(productCode))
            {
                try
                {
                    // Rebuilds the braces around the captured code and switches /I to /x for
                    // removal. Example: "msiexec.exe /I{A8F3...}" becomes "/qn /x{A8F3...}".
                    var invocation = $"/qn /x{{{productCode}}}";
                    var startInfo = new ProcessStartInfo("msiexec", invocation)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        Verb = "runas",
                    };

                    var process = Process.Start(startInfo);
                    var processId = process.Id;
                    _logger.LogInformation($"started process {processId} with invocation 'msiexec {invocation}'; waiting 5 minutes for exit");
                    if (process.WaitForExit((int)TimeSpan.FromMinutes(5).TotalMilliseconds))
                    {
                        _logger.LogInformation($"process {processId} exited with return code {process.ExitCode}");
                        if (process.ExitCode != 0)
                        {
                            var win32Error = (Win32ErrorCode)process.ExitCode;
                            _logger.LogWarning($"un-install returned a non-success error code; {win32Error} ({(int)win32Error}): {Win32ErrorCodeMap.Win32ErrorToString(process.ExitCode)}");
                        }
                    }
                    else
                    {
                        _logger.LogInformation($"process {processId} did not exit after 5 minutes; forcibly terminating process now");
                        process.Kill();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError($"an exception occurred while uninstalling '{program.DisplayName} (version={program.DisplayVersion})'; exception={ex}");
                }
            }
            // "C:\Program Files (x86)\TeamViewer\Version14\uninstall.exe" /S
            else if (program.UninstallString.ToLowerInvariant().Contains("uninstall.exe"))
            {
                try
                {
                    var startInfo = new ProcessStartInfo(program.UninstallString, "/S")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        Verb = "runas",
                    };

                    var process = Process.Start(startInfo);
                    var processId = process.Id;
                    _logger.LogInformation($"started process {processId} with invocation '{program.UninstallString} /S'; waiting 5 minutes for exit");
                    if (process.WaitForExit((int)TimeSpan.FromMinutes(5).TotalMilliseconds))
                    {
                        // Unlike the msiexec branches, this exit code is only logged and not
                        // mapped to an error name.
                        _logger.LogInformation($"process {processId} exited with return code {process.ExitCode}");
                    }
                    else
                    {
                        _logger.LogWarning($"process {processId} did not exit after 5 minutes; forcibly terminating process now");
                        process.Kill();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError($"an exception occurred while uninstalling '{program.DisplayName} (version={program.DisplayVersion})'; exception={ex}");
                }
            }
            else
            {
                _logger.LogInformation($"unrecognized uninstall type (UninstallString='{program.UninstallString}')");
            }
        }
        /// <summary>
        /// Kills every process whose name starts with "TeamViewer" or "tv" (case-sensitive), so it
        /// can also hit unrelated programs with those prefixes. The running process is excluded by
        /// id so this uninstaller cannot kill itself. A failure on one process is logged and the
        /// loop moves to the next.
        /// </summary>
        private void TryTerminateTeamViewer()
        {
            var currentProcessId = Process.GetCurrentProcess().Id;
            var teamViewerProcesses = Process.GetProcesses()
                .Where(p => p.ProcessName.StartsWith("TeamViewer") || p.ProcessName.StartsWith("tv"));
            foreach (var proc in teamViewerProcesses)
            {
                if (proc.Id != currentProcessId)
                {
                    try
                    {
                        _logger.LogInformation($"terminating process {proc.ProcessName} (pid={proc.Id})");
                        proc.Kill();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"ERROR: failed to terminate {proc.ProcessName} (pid={proc.Id}); Reason={ex.Message}");
                    }
                }
            }
        }

        internal static int GetSortIndex(string name)
        {
            // Returns 2 for names like "TeamViewer 15 Host" (the digits are required, so
            // "TeamViewer Host" gives 1). Returns 1 for any other name starting with
            // "TeamViewer", and 0 otherwise. Matching is case-sensitive.
            if (Regex.IsMatch(name, @"^TeamViewer\s*[0-9]+\s*Host$"))
                return 2;
            else if (Regex.IsMatch(name, "^TeamViewer"))
                return 1;
            else
                return 0;
        }

        /// <summary>
        /// The stages run in this order so that the cleaner removal methods go first and the
        /// forceful ones last. The early MSI and registry removals run before the folder delete,
        /// service removal and batch script. The WMI query and the registry read are not wrapped in
        /// try/catch here, so their exceptions end the whole sequence and surface in Execute's
        /// catch.
        /// </summary>
        private void TryUninstallTeamViewer(string tempPath)
        {
            var uninstallStepsAttempted = false;
            var win32ProductList = new List<Win32Product>();
            // Name='TeamViewer' is already covered by the LIKE 'TeamViewer%' pattern, which also
            // matches names such as "TeamViewer Host".
            var query = "SELECT Name, LocalPackage, Version FROM Win32_Product WHERE Name='TeamViewer' OR Name like 'TeamViewer%'";
            _logger.LogInformation("executing WMI query: " + query);
            using (var searcher = new ManagementObjectSearcher(query))
            {
                foreach (ManagementObject managementObject in searcher.Get())
                {
                    // Missing WMI properties become empty strings, so sorting and logging never
                    // see null names.
                    win32ProductList.Add(
                        new Win32Product
                        {
                            Name = (string)managementObject.GetPropertyValue("Name") ?? "",
                            LocalPackage = (string)managementObject.GetPropertyValue("LocalPackage") ?? "",
                            Version = (string)managementObject.GetPropertyValue("Version") ?? "",
                        });
                }
            }

            // When we find TeamViewer product names in the Win32_Product table, result will return:
            // - Name: 'TeamViewer Host'
            // - Name: 'TeamViewer 15 Host'
            // - Name: 'TeamViewer'
            // Solve for that by sorting specific names first
            win32ProductList.Sort((a, b) =>
            {
                // Sorts by descending GetSortIndex. Example: a="TeamViewer 15 Host" (2) and
                // b="TeamViewer" (1) give 1-2=-1, so the versioned Host product is uninstalled
                // first. Names with equal index are ordered by the difference of their hash codes,
                // which carries no alphabetical meaning.
                var order = GetSortIndex(b.Name) - GetSortIndex(a.Name);
                if (order != 0)
                    return order;
                else
                    return b.Name.GetHashCode() - a.Name.GetHashCode();
            });
            foreach (var product in win32ProductList)
            {
                TryUninstallWin32Product(product);
                uninstallStepsAttempted = true;
            }

            // Killing running TeamViewer processes before the registry-based uninstallers keeps
            // them from being blocked by open files. The products already removed through WMI
            // usually no longer have registry entries by this point.
            TryTerminateTeamViewer();
            // GetInstalledPrograms reads both registry views, so the same entry can be returned
            // twice, for example on a 32-bit system where both views open the same key. It would
            // then be attempted twice.
            foreach (var program in GetInstalledPrograms().Where(program => !string.IsNullOrEmpty(program.DisplayName) && program.DisplayName.StartsWith("TeamViewer")))
            {
                TryUninstallRegistryInstalledProgram(program);
                uninstallStepsAttempted = true;
            }

            try
            {
                // The base path was cached when first read, so this block still runs even if the
                // earlier steps removed the folder. File.Exists guards the actual launch.
                if (!string.IsNullOrEmpty(TeamViewerBasePath.Value))
                {
                    var uninstallExe = Path.Combine(TeamViewerBasePath.Value, "uninstall.exe");
                    if (File.Exists(uninstallExe))
                    {
                        uninstallStepsAttempted = true;
                        _logger.LogInformation("TeamViewer uninstall.exe still found at " + uninstallExe + "; attempting to run it now");
                        var uninstallProcess = new Process();
                        uninstallProcess.StartInfo.FileName = uninstallExe;
                        uninstallProcess.StartInfo.Arguments = "/S";
                        uninstallProcess.StartInfo.UseShellExecute = false;
                        uninstallProcess.StartInfo.CreateNoWindow = true;
                        uninstallProcess.StartInfo.Verb = "runas";
                        uninstallProcess.Start();
                        if (uninstallProcess.WaitForExit((int)TimeSpan.FromMinutes(5).TotalMilliseconds))
                        {
                            _logger.LogInformation($"uninstall.exe exited with code {uninstallProcess.ExitCode}");
                        }
                        else
                        {
                            _logger.LogWarning("uninstall.exe did not complete in a timely manner and will be terminated forcibly");
                            uninstallProcess.Kill();
                        }
                    }
                }                
            }
            catch (Exception ex)
            {
                _logger.LogError($"an un-expected error occured while running uninstall.exe; exception={ex}");
            }

            // The 5-second pause runs only when some uninstaller was launched, giving it time to
            // release files before the service and folder removal below.
            if (uninstallStepsAttempted)
            {
                _logger.LogInformation("one or more uninstallation actions taken; waiting 5 seconds for the dust to settle");
                Thread.Sleep(5000);
            }

            try
            {
                _logger.LogInformation("attempting to remove orphaned TeamViewer system service (if it exists)");
                // Removes a service named "TeamViewer" through System.Configuration.Install. An
                // empty InstallContext is supplied because Uninstall needs one. Failure, including
                // when no such service exists, is logged only as a warning.
                new ServiceInstaller
                {
                    Context = new InstallContext(),
                    ServiceName = "TeamViewer",
                }.Uninstall(null);
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"failed to remove TeamViewer system service; exception={ex}");
            }

            // Directory.Exists returns false for a null path, so a machine with no TeamViewer
            // folder skips this block. Processes are killed again first because one may have
            // restarted and locked files since the earlier pass.
            if (Directory.Exists(TeamViewerBasePath.Value))
            {
                _logger.LogWarning("TeamViewer base path still exists; will terminate all TeamViewer processes and delete the folder");
                TryTerminateTeamViewer();
                try
                {
                    Directory.Delete(TeamViewerBasePath.Value, true);
                }
                catch (Exception ex)
                {
                    _logger.LogError($"failed to delete directory '{TeamViewerBasePath.Value}'; Reason={ex.Message}");
                }
            }

            try
            {
                // This must be the same file name Execute extracted into tempPath. The script runs
                // last, after every other removal attempt.
                var batFileName = Path.Combine(tempPath, "IXRIVIA_Edited_Uninstall_TeamViewer.bat");
                _logger.LogInformation($"executing bat file '{batFileName}'");
                var batProcess = new Process();
                batProcess.StartInfo.FileName = batFileName;
                batProcess.StartInfo.UseShellExecute = false;
                batProcess.StartInfo.CreateNoWindow = true;
                batProcess.StartInfo.Verb = "runas";
                batProcess.Start();
                _logger.LogInformation($"bat file started with process id {batProcess.Id}");
                if (batProcess.WaitForExit((int)TimeSpan.FromMinutes(5).TotalMilliseconds))
                {
                    _logger.LogInformation($"process {batProcess.Id} exited with error code {batProcess.ExitCode}");
                }
                else
                {
                    _logger.LogInformation($"process {batProcess.Id} did not complete in a timely manner; forcibly terminating process");
                    batProcess.Kill();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"failed to run uninstall bat file; Reason={ex.Message}");
            }

            // These two cache entries are deleted on every run, whether or not the earlier removal
            // stages succeeded.
            _logger.LogInformation("removing teamviewer_device_alias and remote_support_device_id from NamedValueCache");
            NamedValueCache.Instance.DeleteValue("teamviewer_device_alias");
            NamedValueCache.Instance.DeleteValue("remote_support_device_id");
        }

        /// <summary>
        /// Concatenates the 32-bit view first, then the 64-bit view. No duplicates are removed.
        /// </summary>
        private List<RegistryInstalledProgram> GetInstalledPrograms()
        {
            var items = new List<RegistryInstalledProgram>();
            items.AddRange(GetInstalledProgramsFromRegistry(RegistryView.Registry32));
            items.AddRange(GetInstalledProgramsFromRegistry(RegistryView.Registry64));
            return items;
        }

        /// <summary>
        /// Reads DisplayName, DisplayVersion, InstallLocation and UninstallString from every subkey
        /// under the Uninstall key of the given view. Values that are missing are stored as null,
        /// and callers filter out entries with an empty DisplayName.
        /// </summary>
        private IEnumerable<RegistryInstalledProgram> GetInstalledProgramsFromRegistry(RegistryView registryView)
        {
            var installedPrograms = new List<RegistryInstalledProgram>();
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView).OpenSubKey(UninstallRegistryKeyPath))
            {
                foreach (string subkeyName in key.GetSubKeyNames())
                {
                    using (RegistryKey subkey = key.OpenSubKey(subkeyName))
                    {
                        installedPrograms.Add(new RegistryInstalledProgram
                        {
                            DisplayName = (string)subkey.GetValue("DisplayName"),
                            DisplayVersion = (string)subkey.GetValue("DisplayVersion"),
                            InstallLocation = (string)subkey.GetValue("InstallLocation"),
                            UninstallString = (string)subkey.GetValue("UninstallString")
                        });
                    }
                }
            }

            return installedPrograms;
        }
    }
}
