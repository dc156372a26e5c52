/*
 * Disposable collector that takes samples on demand: CPU, system memory, one process's memory by
 * pid, and a sequence for disks, each a timestamped measurement.
 */
using System;
using System.Collections.Generic;


namespace IXRIVIA
{
    public interface IStatisticCollector : IDisposable
    {
        ICpuUsageMeasurement CollectCpuUsageMeasurement();
        ISystemMemoryUsageMeasurement CollectSystemMemoryUsageMeasurement();
        IProcessMemoryUsageMeasurement CollectProcessMemoryUsageMeasurement(int pid);
        IEnumerable<IDiskUsageMeasurement> CollectDiskUsageMeasurement();
    }
}
