using System;

namespace IXRIVIA
{
    /// <summary>
    /// The method of measurement for CPU utilization
    /// </summary>
    public enum CpuUtilizationMeasurementMethod
    {
        /// <summary>
        /// Measurements are performed and each event returns the difference between the currently and previously
        /// taken measure
        /// </summary>
        Instant,
        /// <summary>
        /// Measurements are performed every X seconds and each event returns the average utilization since the previously
        /// taken measurement
        /// </summary>
        Sampled,
    }

    /// <summary>
    /// The method of measurement for memory utilization
    /// </summary>
    public enum MemoryUtilizationMeasurementMethod
    {
        /// <summary>
        /// Measurements are performed and each event returns the currently measured utilization value
        /// </summary>
        Instant,
    };

    /// <summary>
    /// Represents a single CPU utilization measurement
    /// </summary>
    public interface ICpuUsageMeasurement
    {
        /// <summary>
        /// The cpu utilization measured at <see cref="TimeOfMeasurement"/>
        /// </summary>
        double Utilization { get; }

        /// <summary>
        /// The time of measurement
        /// </summary>
        DateTime TimeOfMeasurement { get; }
    }

    /// <summary>
    /// Represents a single system memory utilization measurement
    /// </summary>
    public interface ISystemMemoryUsageMeasurement
    {
        /// <summary>
        /// The Used memory as measured by <see cref="TimeOfMeasurement"/>
        /// </summary>
        long UsedMemoryBytes { get; }

        /// <summary>
        /// The available memory as measured by <see cref="TimeOfMeasurement"/>
        /// </summary>
        long AvailableMemoryBytes { get; }

        /// <summary>
        /// The total memory available on the system
        /// </summary>
        long TotalMemoryBytes { get; }

        /// <summary>
        /// The time of measurement
        /// </summary>
        DateTime TimeOfMeasurement { get; }
    }

    /// <summary>
    /// Represents a single memory utilization measurement, where memory is being
    /// monitored by process
    /// </summary>
    public interface IProcessMemoryUsageMeasurement
    {
        /// <summary>
        /// The private bytes as reported by the OS for the process being monitored, as
        /// measured by <see cref="TimeOfMeasurement"/>
        /// </summary>
        long PrivateBytes { get; }

        /// <summary>
        /// The working set bytes as reported by the OS for the process being monitored, as
        /// measured by <see cref="TimeOfMeasurement"/>
        /// </summary>
        long WorkingSetBytes { get; }

        /// <summary>
        /// The time of measurement
        /// </summary>
        DateTime TimeOfMeasurement { get; }
    }

    /// <summary>
    /// Represents a disk utilization measurement
    /// </summary>
    public interface IDiskUsageMeasurement
    {
        /// <summary>
        /// The name of the disk
        /// </summary>
        string DiskName { get; }

        /// <summary>
        /// Percent disk read time was measured in the interval
        /// </summary>
        double CurrentDiskReadPercentTime { get; }

        /// <summary>
        /// Percent disk write time was measured in the interval
        /// </summary>
        double CurrentDiskWritePercentTime { get; }

        /// <summary>
        /// Bytes read per sec over the interval
        /// </summary>
        double CurrentDiskReadBytesPerSec { get; }

        /// <summary>
        /// Bytes written per sec over the interval
        /// </summary>
        double CurrentDiskWriteBytesPerSec { get; }

        /// <summary>
        /// Percent disk read time was measured across sample
        /// </summary>
        float SampleDiskReadPercentTime { get; }

        /// <summary>
        /// Percent disk write time was measured across sample
        /// </summary>
        float SampleDiskWritePercentTime { get; }

        /// <summary>
        /// Bytes read per sec measured across sample
        /// </summary>
        float SampleDiskReadBytesPerSec { get; }

        /// <summary>
        /// Bytes write per sec measured across sample
        /// </summary>
        float SampleDiskWriteBytesPerSec { get; }

        /// <summary>
        /// The time of measurement
        /// </summary>
        DateTime TimeOfMeasurement { get; }
    }
}
