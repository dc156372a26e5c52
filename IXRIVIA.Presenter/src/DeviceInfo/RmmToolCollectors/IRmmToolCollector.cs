/*
 * Contract for collectors that asynchronously return a sequence of RMM info entries.
 */
using System.Collections.Generic;
using System.Threading.Tasks;


namespace IXRIVIA.DeviceInfo.RmmToolCollectors
{
    internal interface IRmmToolCollector
    {
        Task<IEnumerable<RmmInfoEntry>> GetRmmToolInfo();
    }
}
