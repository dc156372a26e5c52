/*
 * Gathers remote-management tool entries from a fixed list of collectors shared by all instances,
 * and keeps them refreshed. Update asks every collector again, in array order, when nothing has
 * been gathered yet or the last gathering is over 30 seconds old, then updates each entry held.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IXRIVIA.DeviceInfo.RmmToolCollectors;

namespace IXRIVIA.DeviceInfo
{
    internal class RmmCollectionInfoEntry : AbstractDeviceInfoEntry, IEnumerable<RmmInfoEntry>
    {
        private static readonly TimeSpan UpdateInterval = TimeSpan.FromSeconds(30);
        
        private DateTime _lastUpdated = DateTime.MinValue;
        
        private IEnumerable<RmmInfoEntry> _rmmTools;

        private static readonly IRmmToolCollector[] Collectors = {new TeamViewerRmmToolCollector(), new MeshAgentRmmToolCollector() };

        public override Task Update()
        {
            return Task.Run(async () =>
            {
                // The stamp is set before the collectors run, so a collector that throws faults
                // the task and leaves the previous list in place.
                if (_rmmTools == null || DateTime.UtcNow - _lastUpdated > UpdateInterval)
                {
                    _lastUpdated = DateTime.UtcNow;
                    
                    var tools = new List<RmmInfoEntry>();
                    
                    foreach (var collector in Collectors)
                    {
                        tools.AddRange(await collector.GetRmmToolInfo());
                    }

                    _rmmTools = tools;
                }

                foreach (var rmmTool in _rmmTools)
                {
                    await rmmTool.Update();
                }
            });
        }

        public override object Serialize()
        {
            // _rmmTools is null until a first gathering completes, so Serialize and enumeration
            // need a finished Update first.
            return _rmmTools.Select(tool => tool.Serialize());
        }

        public IEnumerator<RmmInfoEntry> GetEnumerator()
        {
            return _rmmTools.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _rmmTools.GetEnumerator();
        }
    }
}
