namespace IXRIVIA
{
    /// <summary>
    /// One CPU sample; both readings belong to the moment in the inherited Timestamp.
    /// </summary>
    public interface ICpuUsageMeasurement : IDiscreetMeasurement
    {
        double ProcessorQueueLength { get; }
        double PercentProcessorTime { get; }
    }
}
