namespace IXRIVIA
{
    /// <summary>
    /// Measurement of how much memory a Process is using.
    /// </summary>
    /// <remarks>Represents the Private Working Set of the process.</remarks>
    public interface IProcessMemoryUsageMeasurement : IDiscreteMeasurement
    {
        /// <summary>
        /// Held as long; it describes only the pid passed to the collector.
        /// </summary>
        long PrivateWorkingSet { get; }
    }
}
