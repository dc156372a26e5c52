/*
 * Samples CPU, system memory, monitored process memory and per-disk usage from a collector about
 * once per second, keeps a queue of recent samples per series, and raises an event for each new
 * sample set. SpinAndStart creates the collector and schedules TakeMeasurement, which schedules
 * its own next pass as a new task until Stop sets the shutdown event. CompleteShutdown then clears
 * the task, the run counter and the collector so another run can start. The series queues and the
 * process dictionary are guarded by locking on the instance, and the Compute methods build
 * statistics under that same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace IXRIVIA
{
    /// <summary>
    /// Takes CPU, system memory, process memory and disk measurements once per second
    /// and keeps a rolling history of them
    /// </summary>
    public class SystemStats
    {
        /// <summary>
        /// A queue is trimmed to TrimmedSamples when it reaches MaxSamples, and may be trimmed
        /// earlier at random once it holds TrimmedSamples, so a series never holds more than 950
        /// entries after its trim.
        /// </summary>
        private const int MaxSamples = 950;
        private const int TrimmedSamples = 900;

        private Queue<ICpuUsageMeasurement> _CpuUtilization;
        private Queue<ISystemMemoryUsageMeasurement> _SystemMemoryUtilization;
        /// <summary>
        /// Uniqueness by process Id is enforced by AddMonitoredProcesses, not by the dictionary's
        /// key comparison of ProcessDto objects.
        /// </summary>
        private Dictionary<ProcessDto, Queue<IProcessMemoryUsageMeasurement>> _ProcessMemoryUtilization;
        /// <summary>
        /// Keyed by disk name; a disk gets its queue the first time a recorded sample names it and
        /// is never removed.
        /// </summary>
        private Dictionary<string, Queue<IDiskUsageMeasurement>> _DiskUtilization;
        private Func<IStatisticCollector> _CollectorFactory;
        /// <summary>
        /// Used only by TrimQueue to decide early trims.
        /// </summary>
        private Random _Random;
        /// <summary>
        /// Set by Stop; checked before each pass and waited on between passes.
        /// </summary>
        private ManualResetEvent _Shutdown;
        private Task _MeasurementTask;
        /// <summary>
        /// Counts passes in the current run; CompleteShutdown resets it to zero so the next run
        /// again skips recording its first sample.
        /// </summary>
        private volatile int _Generation;
        /// <summary>
        /// Created anew by each SpinAndStart and disposed by CompleteShutdown.
        /// </summary>
        private IStatisticCollector _Collector;

        public event EventHandler<ICpuUsageMeasurement> OnCpuUtilizationMeasurementTaken;
        public event EventHandler<ISystemMemoryUsageMeasurement> OnSystemMemoryUtilizationMeasurementTaken;
        /// <summary>
        /// Receives a new dictionary per pass holding only the processes measured successfully in
        /// that pass.
        /// </summary>
        public event EventHandler<Dictionary<ProcessDto, IProcessMemoryUsageMeasurement>> OnProcessMemoryUtilizationMeasurementTaken;
        public event EventHandler<Dictionary<string, IDiskUsageMeasurement>> OnDiskUtilizationMeasurementTaken;

        /// <summary>
        /// Creates a new instance of <see cref="SystemStats"/>
        /// </summary>
        /// <param name="collectorFactory">Creates the collector used each time measuring is started</param>
        public SystemStats(Func<IStatisticCollector> collectorFactory)
        {
            lock (this)
            {
                _CpuUtilization = new Queue<ICpuUsageMeasurement>(MaxSamples);
                _SystemMemoryUtilization = new Queue<ISystemMemoryUsageMeasurement>(MaxSamples);
                _ProcessMemoryUtilization = new Dictionary<ProcessDto, Queue<IProcessMemoryUsageMeasurement>>();
                _DiskUtilization = new Dictionary<string, Queue<IDiskUsageMeasurement>>();
                _Random = new Random();
                _CollectorFactory = collectorFactory;
                _Shutdown = new ManualResetEvent(false);
            }
        }

        /// <summary>
        /// Adds the processes whose memory should be measured. Processes with an id that is already
        /// monitored are skipped
        /// </summary>
        public void AddMonitoredProcesses(IEnumerable<ProcessDto> processesToMonitor)
        {
            lock (this)
            {
                foreach (ProcessDto process in processesToMonitor)
                {
                    // Matches by Id with a linear scan, so a different ProcessDto object for an
                    // already monitored process is skipped; repeats within processesToMonitor are
                    // skipped too, because each accepted process is added before the next is
                    // checked.
                    if (!_ProcessMemoryUtilization.Any(monitored => monitored.Key.Id == process.Id))
                    {
                        _ProcessMemoryUtilization.Add(process, new Queue<IProcessMemoryUsageMeasurement>(MaxSamples));
                    }
                }
            }
        }

        /// <summary>
        /// Waits for the start of the next second and then starts taking measurements
        /// </summary>
        public void SpinAndStart()
        {
            lock (this)
            {
                // While the shutdown event is still set, a new start throws. CompleteShutdown
                // resets it once the previous run has ended.
                if (_Shutdown.WaitOne(0))
                {
                    throw new InvalidOperationException("cannot start measurement task because a shutdown is in progress");
                }

                // _MeasurementTask holds the most recently scheduled pass and is cleared only by
                // CompleteShutdown.
                if (_MeasurementTask != null)
                {
                    throw new InvalidOperationException("cannot start measurement task because a measurement task is already executing");
                }

                // The collector must exist before the first pass is scheduled, since
                // TakeMeasurement uses it without a null check.
                _Collector = _CollectorFactory();
                _Shutdown.Reset();
                // Sleeps to the next whole second while holding the lock: with the clock at 300 ms
                // past a second it sleeps 700 ms, and AddMonitoredProcesses and the Compute
                // methods block for that long.
                Thread.Sleep(1000 - DateTime.Now.Millisecond);
                _MeasurementTask = Task.Factory.StartNew(TakeMeasurement);
            }
        }

        /// <summary>
        /// Signals the measurement task to stop
        /// </summary>
        public void Stop()
        {
            StatisticsGraph.LogMessage("stopping SystemStats tasks");
            // Only signals without taking the lock; the measurement thread notices it either
            // during the wait between passes or at the start of the next pass, and then runs
            // CompleteShutdown.
            _Shutdown.Set();
        }

        public CpuUtilizationStatistics ComputeCpuUtilizationStatistics()
        {
            lock (this)
            {
                // The statistics are built while the lock is held, so the measurement thread
                // cannot enqueue or trim during construction.
                return new CpuUtilizationStatistics(_CpuUtilization);
            }
        }

        public MemoryUtilizationStatistics ComputeMemoryUtilizationStatistics()
        {
            lock (this)
            {
                return new MemoryUtilizationStatistics(_SystemMemoryUtilization);
            }
        }

        public Dictionary<ProcessDto, ProcessMemoryUtilizationStatistics> ComputeProcessMemoryUtilizationStatistics()
        {
            lock (this)
            {
                var statistics = new Dictionary<ProcessDto, ProcessMemoryUtilizationStatistics>();
                foreach (KeyValuePair<ProcessDto, Queue<IProcessMemoryUsageMeasurement>> process in _ProcessMemoryUtilization)
                {
                    statistics.Add(process.Key, new ProcessMemoryUtilizationStatistics(process.Value));
                }
                return statistics;
            }
        }

        /// <summary>
        /// Runs on the measurement thread once a run ends, whether through Stop or through an
        /// exception.
        /// </summary>
        private void CompleteShutdown()
        {
            StatisticsGraph.LogMessage("CompleteShutdown called");
            lock (this)
            {
                _MeasurementTask = null;
                // Clearing the shutdown event and the task here is what lets SpinAndStart succeed
                // again.
                _Shutdown.Reset();
                _Generation = 0;
                _Collector.Dispose();
                _Collector = null;
            }
            StatisticsGraph.LogMessage("CompleteShutdown complete");
        }

        private void TrimQueue<T>(Queue<T> queue)
        {
            lock (this)
            {
                // Trims when the queue reaches 950, or with a one-in-ten chance once it reaches
                // 900; either way the oldest entries are dropped down to 900, so a queue of 903
                // loses its 3 oldest.
                if (queue.Count >= MaxSamples || (queue.Count >= TrimmedSamples && _Random.Next(0, 10) == 0))
                {
                    while (queue.Count > TrimmedSamples)
                    {
                        queue.Dequeue();
                    }
                }
            }
        }

        private void TakeMeasurement()
        {
            try
            {
                if (_Shutdown.WaitOne(0))
                {
                    CompleteShutdown();
                    return;
                }

                // the first measurement of a run is taken but not recorded
                bool record = Interlocked.Increment(ref _Generation) > 1;

                // Copied under the lock so the loop below can call the collector without holding
                // it while the dictionary may change.
                KeyValuePair<ProcessDto, Queue<IProcessMemoryUsageMeasurement>>[] monitoredProcesses;
                lock (this)
                {
                    monitoredProcesses = _ProcessMemoryUtilization.ToArray();
                }

                // Collector calls run outside any lock so that slow sampling does not block
                // readers.
                ICpuUsageMeasurement cpuMeasurement = _Collector.CollectCpuUsageMeasurement();
                ISystemMemoryUsageMeasurement memoryMeasurement = _Collector.CollectSystemMemoryUsageMeasurement();

                if (record)
                {
                    lock (this)
                    {
                        _CpuUtilization.Enqueue(cpuMeasurement);
                    }
                    // Each event is raised outside the lock, after its sample is queued and before
                    // the queue is trimmed.
                    OnCpuUtilizationMeasurementTaken?.Invoke(this, cpuMeasurement);
                    TrimQueue(_CpuUtilization);

                    lock (this)
                    {
                        _SystemMemoryUtilization.Enqueue(memoryMeasurement);
                    }
                    OnSystemMemoryUtilizationMeasurementTaken?.Invoke(this, memoryMeasurement);
                    TrimQueue(_SystemMemoryUtilization);
                }

                // Built only when a handler is subscribed and the pass is recorded; process
                // samples are still taken on the first pass so that processes that can no longer
                // be measured are dropped.
                Dictionary<ProcessDto, IProcessMemoryUsageMeasurement> processMeasurements =
                    OnProcessMemoryUtilizationMeasurementTaken != null && record
                        ? new Dictionary<ProcessDto, IProcessMemoryUsageMeasurement>()
                        : null;
                List<ProcessDto> unavailableProcesses = new List<ProcessDto>();

                foreach (KeyValuePair<ProcessDto, Queue<IProcessMemoryUsageMeasurement>> process in monitoredProcesses)
                {
                    try
                    {
                        IProcessMemoryUsageMeasurement measurement = _Collector.CollectProcessMemoryUsageMeasurement(process.Key.Id);
                        processMeasurements?.Add(process.Key, measurement);

                        if (record)
                        {
                            lock (this)
                            {
                                process.Value.Enqueue(measurement);
                            }
                            TrimQueue(process.Value);
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        // A process whose measurement throws InvalidOperationException stops being
                        // monitored after this pass, and its history is discarded with it.
                        unavailableProcesses.Add(process.Key);
                    }
                }

                lock (this)
                {
                    foreach (ProcessDto process in unavailableProcesses)
                    {
                        _ProcessMemoryUtilization.Remove(process);
                    }
                }

                if (processMeasurements != null)
                {
                    OnProcessMemoryUtilizationMeasurementTaken?.Invoke(this, processMeasurements);
                }

                // Disk usage is sampled on every pass but queued and reported only when the pass
                // is recorded.
                IEnumerable<IDiskUsageMeasurement> diskMeasurements = _Collector.CollectDiskUsageMeasurement();

                if (record)
                {
                    Dictionary<string, IDiskUsageMeasurement> latestDiskMeasurements =
                        OnDiskUtilizationMeasurementTaken != null
                            ? new Dictionary<string, IDiskUsageMeasurement>()
                            : null;

                    foreach (IDiskUsageMeasurement measurement in diskMeasurements)
                    {
                        // _DiskUtilization is changed without the lock; only the measurement
                        // thread uses it, and no Compute method reads it.
                        if (!_DiskUtilization.ContainsKey(measurement.DiskName))
                        {
                            _DiskUtilization.Add(measurement.DiskName, new Queue<IDiskUsageMeasurement>(MaxSamples));
                        }
                    }

                    // A disk seen in an earlier pass but absent from this sample keeps its queue
                    // and gets no new entry.
                    foreach (KeyValuePair<string, Queue<IDiskUsageMeasurement>> disk in _DiskUtilization)
                    {
                        IDiskUsageMeasurement measurement = diskMeasurements.FirstOrDefault(m => m.DiskName == disk.Key);
                        if (measurement != null)
                        {
                            latestDiskMeasurements?.Add(disk.Key, measurement);
                            disk.Value.Enqueue(measurement);
                            TrimQueue(disk.Value);
                        }
                    }

                    OnDiskUtilizationMeasurementTaken?.Invoke(this, latestDiskMeasurements);
                }

                // Aims the next pass at the next whole second: at 400 ms past a second it waits
                // 600 ms, and the wait ends early if Stop sets the shutdown event.
                int delay = 1000 - DateTime.Now.Millisecond;
                if (!_Shutdown.WaitOne(delay))
                {
                    lock (this)
                    {
                        // Each pass schedules the next as a new task instead of looping, and
                        // _MeasurementTask is replaced by that pending pass.
                        _MeasurementTask = Task.Factory.StartNew(TakeMeasurement);
                    }
                    return;
                }

                CompleteShutdown();
            }
            catch (Exception)
            {
                // Any other exception, including one thrown by the collector or by an event
                // handler, ends the run the same way Stop does.
                CompleteShutdown();
            }
        }
    }
}
