using System.Collections.Generic;
using System.Linq;

namespace IXRIVIA
{
    /// <summary>
    /// Minimum, maximum and mean of the processor time in the recorded CPU measurements.
    /// </summary>
    public class CpuUtilizationStatistics
    {
        public CpuUtilizationStatistics(IEnumerable<ICpuUsageMeasurement> measurements)
        {
            var values = measurements.Select(m => m.PercentProcessorTime).ToList();
            SampleCount = values.Count;
            if (values.Count > 0)
            {
                Minimum = values.Min();
                Maximum = values.Max();
                Mean = values.Average();
            }
        }

        public int SampleCount { get; }
        public double Minimum { get; }
        public double Maximum { get; }
        public double Mean { get; }
    }
}
