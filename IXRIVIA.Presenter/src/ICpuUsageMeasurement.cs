/*
 * CPU sample that adds queue length and percent processor time to a timestamp.
 */
namespace IXRIVIA
{
    public interface ICpuUsageMeasurement : IDiscreteMeasurement
    {
        double ProcessorQueueLength { get; }
        double PercentProcessorTime { get; }
    }
}
