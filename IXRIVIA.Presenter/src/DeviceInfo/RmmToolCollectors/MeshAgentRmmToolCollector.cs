/*
 * Reports MeshCentral agents registered under the local machine registry as MeshCentral2 entries.
 * Keys for two agent names are opened lazily, once in the 32-bit view and once in the 64-bit view,
 * then read for node and server values, filtered and disposed. Because the reader is an iterator,
 * this work runs when the caller enumerates the task's result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Win32;
using Serilog;

namespace IXRIVIA.DeviceInfo.RmmToolCollectors
{
    class MeshAgentRmmToolCollector : IRmmToolCollector
    {
        /// <summary>
        /// Yields a label and a key for each name, in the 32-bit view and then the 64-bit view. A
        /// key that is absent comes back null, and the caller owns each key that is not null.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, RegistryKey>> GetRegistryKeyToScan()
        {
            using (var lmBaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var lm32BaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                yield return new KeyValuePair<string, RegistryKey>("Mesh Agent", lm32BaseKey.OpenSubKey(@"SOFTWARE\Open Source\Mesh Agent", false));
                yield return new KeyValuePair<string, RegistryKey>("Mesh Agent", lmBaseKey.OpenSubKey(@"SOFTWARE\Open Source\Mesh Agent", false));
                yield return new KeyValuePair<string, RegistryKey>("MeshAgent2", lm32BaseKey.OpenSubKey(@"SOFTWARE\Open Source\MeshAgent2", false));
                yield return new KeyValuePair<string, RegistryKey>("MeshAgent2", lmBaseKey.OpenSubKey(@"SOFTWARE\Open Source\MeshAgent2", false));
            }
        }

        private static IEnumerable<RmmInfoEntry> GetMeshAgentInfo()
        {
            foreach (var kvp in GetRegistryKeyToScan())
            {
                var key = kvp.Key;
                var registryKey = kvp.Value;
                if (registryKey != null)
                {
                    string nodeId = null;
                    string meshServerUrl = null;
                    string meshServerId = null;
                    // Each value is read under its own guard, so one failed read leaves only that
                    // value null. A value that is not a string also becomes null.
                    try
                    {
                        nodeId = registryKey.GetValue("NodeId") as string;
                    }
                    catch
                    {
                    }

                    try
                    {
                        meshServerUrl = registryKey.GetValue("MeshServerUrl") as string;
                    }
                    catch
                    {
                    }
                    try
                    {
                        meshServerId = registryKey.GetValue("MeshServerId") as string;
                    }
                    catch
                    {
                    }

                    // For example, NodeId "n1" with only MeshServerId set yields an entry, while
                    // an empty NodeId skips the key whatever the server values hold.
                    if (!string.IsNullOrEmpty(nodeId) &&
                        (!string.IsNullOrEmpty(meshServerUrl) || !string.IsNullOrEmpty(meshServerId)))
                    {
                        yield return new RmmInfoEntry(
                            "MeshCentral2",
                            nodeId,
                            new MeshCentral2Metadata()
                            {
                                Key = key,
                                MeshServerId = meshServerId,
                                MeshServerUrl = meshServerUrl
                            });
                    }
                }
                // This line runs when the caller asks for the next item, so keys that produced no
                // entry are released as well.
                registryKey?.Dispose();
            }
        }

        public Task<IEnumerable<RmmInfoEntry>> GetRmmToolInfo()
        {
            return Task.Run((Func<IEnumerable<RmmInfoEntry>>) GetMeshAgentInfo);
        }
    }
}
