/*
 * Per-disk sample with a name, the average queue length, and busy and idle percentages.
 */
namespace IXRIVIA
{
    public interface IDiskUsageMeasurement : IDiscreteMeasurement
    {
        string DiskName { get; }
        double AverageDiskQueueLength { get; }
        double PercentDiskTime { get; }
        double PercentIdleTime { get; }
    }
}
