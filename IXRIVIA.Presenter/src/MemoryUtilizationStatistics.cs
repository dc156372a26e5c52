/*
 * Gathers the available-memory values of the given measurements once, in the constructor, and
 * exposes their count, minimum, maximum and mean as read-only properties.
 */
using System.Collections.Generic;
using System.Linq;

namespace IXRIVIA
{
    /// <summary>
    /// Minimum, maximum and mean of the available system memory in the recorded measurements.
    /// </summary>
    public class MemoryUtilizationStatistics
    {
        public MemoryUtilizationStatistics(IEnumerable<ISystemMemoryUsageMeasurement> measurements)
        {
            var values = measurements.Select(m => m.SystemAvailableMemory).ToList();
            SampleCount = values.Count;
            // With no measurements, SampleCount is 0 and the three statistics stay 0.
            if (values.Count > 0)
            {
                MinimumAvailable = values.Min();
                MaximumAvailable = values.Max();
                // Each value is converted to double for the mean, since Average has no ulong
                // overload; e.g. 2 and 3 give 2.5.
                MeanAvailable = values.Average(v => (double) v);
            }
        }

        public int SampleCount { get; }
        public ulong MinimumAvailable { get; }
        public ulong MaximumAvailable { get; }
        public double MeanAvailable { get; }
    }
}
