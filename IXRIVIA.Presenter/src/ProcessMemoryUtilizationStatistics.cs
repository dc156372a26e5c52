using System.Collections.Generic;
using System.Linq;

namespace IXRIVIA
{
    /// <summary>
    /// Minimum, maximum and mean of the private working set in one process's recorded measurements.
    /// </summary>
    public class ProcessMemoryUtilizationStatistics
    {
        public ProcessMemoryUtilizationStatistics(IEnumerable<IProcessMemoryUsageMeasurement> measurements)
        {
            var values = measurements.Select(m => m.PrivateWorkingSet).ToList();
            SampleCount = values.Count;
            if (values.Count > 0)
            {
                Minimum = values.Min();
                Maximum = values.Max();
                Mean = values.Average();
            }
        }

        public int SampleCount { get; }
        public long Minimum { get; }
        public long Maximum { get; }
        public double Mean { get; }
    }
}
