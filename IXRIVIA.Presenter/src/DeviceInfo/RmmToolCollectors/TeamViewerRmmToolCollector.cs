/*
 * Reports the TeamViewer client ID found under the local machine registry, checking the 32-bit
 * view and then the 64-bit view. Keys are opened lazily, read and disposed while the caller
 * enumerates the task's result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace IXRIVIA.DeviceInfo.RmmToolCollectors
{
    class TeamViewerRmmToolCollector : IRmmToolCollector
    {
        private static IEnumerable<RegistryKey> GetRegistryKeyToScan()
        {
            using (var lmBaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var lm32BaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                yield return lm32BaseKey.OpenSubKey(@"SOFTWARE\TeamViewer", false);
                yield return lmBaseKey.OpenSubKey(@"SOFTWARE\TeamViewer", false);
            }
        }

        private static IEnumerable<RmmInfoEntry> GetTeamViewerAgentInfo()
        {
            foreach (var registryKey in GetRegistryKeyToScan())
            {
                if (registryKey != null)
                {
                    object clientId = null;
                    try
                    {
                        // ClientID is read as a plain object, so ToString turns a DWORD such as
                        // 123456789 into "123456789". A failed read leaves it null, and then no
                        // entry is made.
                        clientId = registryKey.GetValue("ClientID");
                    }
                    catch
                    {
                    }

                    if (clientId != null)
                    {
                        yield return new RmmInfoEntry("TeamViewer", clientId.ToString(), null);
                    }
                }

                // Each key is disposed, whether or not it produced an entry, once the caller moves
                // past it.
                registryKey?.Dispose();
            }
        }

        public Task<IEnumerable<RmmInfoEntry>> GetRmmToolInfo()
        {
            return Task.Run((Func<IEnumerable<RmmInfoEntry>>) GetTeamViewerAgentInfo);
        }
    }
}
