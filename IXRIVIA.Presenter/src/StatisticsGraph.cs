/*
 * Turns a stream of performance samples into four rolling time-series charts: CPU load with
 * run-queue length, system available memory, per-process memory, and disk queue length. The Load
 * handler creates a SystemStats, hands it the starting processes, subscribes the four measurement
 * handlers and only then starts it; FormClosing stops it. Each handler marshals onto the UI thread
 * with Invoke, adds the sample to a per-metric buffer, and once five samples have built up, plots
 * their average as one point and empties the buffer. CPU and system memory charts keep the latest
 * 60 points, while the per-process and disk charts drop points older than five minutes and remove
 * series that are left empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Permissions;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace IXRIVIA
{
    public partial class StatisticsGraph : Form
    {
        #region Constructor
        public StatisticsGraph(IEnumerable<Process> processesToMonitor)
        {
            // Starts as an empty list; WatchForProcessesByName later unions names into it, and the
            // process-memory handler reads it on each five-sample batch.
            _WatchProcessByName = new List<string>();
            // We require that the consumer pass the collection of `Process` objects we
            // wish to monitor, but this doesn't let us stop monitoring processes, nor does
            // it let us start monitoring new processes once we've spawned the `StatisticsGraph`.
            //
            // mitigating this can be achieved in the future, but for now we can just pass
            // more than enough processes so that we capture 
            _ProcessesToMonitor = processesToMonitor.Select(ProcessDto.FromProcess);
            
            // InitializeComponent has to run first, because processMemoryUtilizationChart does not
            // exist until it has been called.
            InitializeComponent();
            
            // Seeds one series for each starting process. The ProcessDto in Tag is what the
            // process-memory handler matches on by Id, so these series get no second copy when
            // their process first appears in a batch.
            foreach (var proc in processesToMonitor)
            {
                var processMemorySeries = new Series()
                {
                    ChartArea = "ChartArea1",
                    ChartType = SeriesChartType.Spline,
                    Legend = "Legend1",
                    Name = $"{proc.ProcessName} ({proc.Id})",
                    XValueType = ChartValueType.Time,
                    Tag = ProcessDto.FromProcess(proc)
                };
                
                this.processMemoryUtilizationChart.Series.Add(processMemorySeries);
            }

            // Each buffer is sized for five samples, the batch size every handler waits for before
            // it plots a point.
            this._CpuUtilizationMeasurements = new List<ICpuUsageMeasurement>(5);
            this._MemoryUtilizationMeasurements = new List<ISystemMemoryUsageMeasurement>(5);
            this._ProcessMemoryMeasurements = new List<Dictionary<ProcessDto, IProcessMemoryUsageMeasurement>>(5);
            this._DiskUtilizationMeasurements = new List<Dictionary<string, IDiskUsageMeasurement>>(5);
        }
        
        #endregion

        #region Methods

        /// <summary>
        /// Adds process names that the process-memory handler searches for, within the current
        /// session, whenever a batch fills. Union is deferred and drops duplicates, so each call
        /// wraps the previous sequence in another lazy Union, and the names are only resolved when
        /// the handler enumerates them.
        /// </summary>
        public void WatchForProcessesByName(string[] namesToWatchFor)
        {
            // Guards against two callers swapping _WatchProcessByName at once; the handler that
            // enumerates it does not take this lock.
            lock (this)
            {
                this._WatchProcessByName = this._WatchProcessByName.Union(namesToWatchFor);
            }
        }

        /// <summary>
        /// <para>
        ///     Schedules the given <see cref="Process"/> to be measured by our <see cref="SystemStats"/> object,
        ///     such that a time-series graph will be generated for it if any metrics are collected.
        /// </para>
        /// </summary>
        
        public void AddProcessesToMonitor(IEnumerable<ProcessDto> toMonitor)
            => this._SysStats.AddMonitoredProcesses(toMonitor);

        /// <summary>
        /// <para>
        ///     Debug logging hook for our <see cref="StatisticsGraph"/> window; messages are
        ///     currently discarded.
        /// </para>
        /// </summary>
        /// <param name="message"></param>
        internal static void LogMessage(string message)
        {
        }
        #endregion

        #region Comparers
        /// <summary>
        /// Treats two Process objects as equal when both have the same Id, or when both are null.
        /// </summary>
        private class ProcessComparer : IEqualityComparer<Process>
        {
            public bool Equals(Process x, Process y) => x?.Id == y?.Id;

            public int GetHashCode(Process obj) => obj == null ? 0 : obj.GetHashCode();

        }
        #endregion

        #region Main
        private void StatisticsGraph_FormClosing(object sender,
            FormClosingEventArgs e)
        {
            LogMessage($"form is closing");
            this._SysStats.Stop();
        }

        /// <summary>
        /// Order matters: the processes are registered and every handler is attached before
        /// SpinAndStart, so no early measurement is raised before something is listening.
        /// </summary>
        private void StatisticsGraph_Load(object sender,
            EventArgs e)
        {
            LogMessage("StatisticsGraph_Load");
            
            // _SysStats stays null until this point, so AddProcessesToMonitor throws a
            // NullReferenceException if it is called before the form has loaded.
            this._SysStats = new SystemStats(() => new MicrosoftStatisticCollector());  // actually monitors system performance
            this._SysStats.AddMonitoredProcesses(this._ProcessesToMonitor);
            
            this._SysStats.OnCpuUtilizationMeasurementTaken += _SysStats_OnCpuUtilizationMeasurementTaken;
            this._SysStats.OnProcessMemoryUtilizationMeasurementTaken += _SysStats_OnProcessMemoryUtilizationMeasurementTaken;
            this._SysStats.OnSystemMemoryUtilizationMeasurementTaken += _SysStats_OnSystemMemoryUtilizationMeasurementTaken;
            this._SysStats.OnDiskUtilizationMeasurementTaken += _SysStats_OnDiskUtilizationMeasurementTaken;
            
            this._SysStats.SpinAndStart();
        }

        /// <summary>
        /// <para>
        ///     Creates a new <see cref="Series"/> for the given <paramref name="diskName"/> argument for the
        ///     <see cref="diskUtilizationChart"/> element.
        /// </para>
        /// </summary>
        /// <param name="diskName"></param>
        /// <returns></returns>
        private Series AddDiskUtilizationSeries(string diskName)
        {
            var diskUtilSeries = new Series()
            {
                ChartArea = "ChartArea1",
                ChartType = SeriesChartType.Spline,
                Legend = "Legend1",
                Name = diskName,
                XValueType = ChartValueType.Time,
                Tag = diskName
            };
            this.diskUtilizationChart.Series.Add(diskUtilSeries);

            return diskUtilSeries;
        }
        
        /// <summary>
        /// Gets one dictionary per sample, keyed by disk. After five samples it groups the values
        /// by disk and plots each disk's mean AverageDiskQueueLength at that disk's latest
        /// timestamp. Any exception, including one from Invoke, is swallowed, so that batch is
        /// simply dropped.
        /// </summary>
        private void _SysStats_OnDiskUtilizationMeasurementTaken(object sender,
            Dictionary<string, IDiskUsageMeasurement> e)
        {
            try
            {
                // Invoke runs the delegate on the UI thread and blocks the sampling thread until
                // it finishes. That keeps chart updates and the buffer swap in order.
                this.Invoke(new Action(() =>
                {
                    Dictionary<string, List<IDiskUsageMeasurement>> measurementsByDisk = null;

                    lock (this._DiskUtilizationMeasurements)
                    {
                        this._DiskUtilizationMeasurements.Add(e);

                        // now we can output 
                        if (this._DiskUtilizationMeasurements.Count == 5)
                        {
                            // A disk that is missing from some samples gets fewer than five
                            // values. For example, queue lengths of 1, 2, 3, 0 and 4 plot as 2.0.
                            measurementsByDisk = new Dictionary<string, List<IDiskUsageMeasurement>>();
                            foreach (var measurement in this._DiskUtilizationMeasurements)
                            {
                                foreach (var diskMeasurement in measurement)
                                {
                                    if (!measurementsByDisk.ContainsKey(diskMeasurement.Key))
                                    {
                                        measurementsByDisk.Add(diskMeasurement.Key, new List<IDiskUsageMeasurement>(5));
                                    }
                                    measurementsByDisk[diskMeasurement.Key].Add(diskMeasurement.Value);
                                }
                            }
                            // A new list replaces the old one, so the grouped data above stays
                            // intact after the lock is released.
                            this._DiskUtilizationMeasurements = new List<Dictionary<string, IDiskUsageMeasurement>>(5);
                        }
                    }

                    // Null here means fewer than five samples have built up, so there is nothing
                    // to draw yet.
                    if (measurementsByDisk == null)
                    {
                        return;
                    }

                    var shouldResetAutoValues = false;
                    foreach (var disk in measurementsByDisk)
                    {
                        var diskName = disk.Key;
                        var diskSeries = this.diskUtilizationChart.Series.FirstOrDefault(s => (string)s.Tag == diskName);
                        if (diskSeries == null)
                        {
                            diskSeries = AddDiskUtilizationSeries(diskName);
                        }

                        // Sorting by Timestamp makes Last() the newest sample, whatever order the
                        // samples arrived in.
                        var ordered = disk.Value.OrderBy(d => d.Timestamp);
                        diskSeries.Points.Add(new DataPoint(ordered.Last().Timestamp.ToOADate(), ordered.Average(d => d.AverageDiskQueueLength)));
                    }

                    // Series are collected first and removed after the loop, because removing from
                    // the collection while enumerating it would throw.
                    var toRemove = new List<Series>(this.diskUtilizationChart.Series.Count);
                    foreach (var s in this.diskUtilizationChart.Series)
                    {
                        // X values are OLE Automation dates, which is why the five-minute cutoff
                        // is converted with ToOADate before it is compared.
                        var removeEverythingBefore = DateTime.Now.AddMinutes(-5).ToOADate();

                        while (s.Points.Count > 0 && s.Points[0].XValue < removeEverythingBefore)
                        {
                            shouldResetAutoValues = true;
                            s.Points.RemoveAt(0);
                        }

                        if (s.Points.Count < 1)
                        {
                            toRemove.Add(s);
                        }
                    }

                    foreach (var s in toRemove)
                    {
                        shouldResetAutoValues = true;
                        this.diskUtilizationChart.Series.Remove(s);
                    }

                    // ResetAutoValues makes the chart recompute its automatic axis ranges once
                    // points or series have been dropped.
                    if (shouldResetAutoValues)
                    {
                        this.diskUtilizationChart.ResetAutoValues();
                    }
                }));
            }
            catch (Exception)
            {
                // something happened, just skip this
            }
        }
        /// <summary>
        /// Averages five SystemAvailableMemory readings and converts bytes to MB. For example, five
        /// readings of 4,294,967,296 bytes plot as 4096. The timestamp comes from the fifth
        /// reading.
        /// </summary>
        private void _SysStats_OnSystemMemoryUtilizationMeasurementTaken(object sender,
            ISystemMemoryUsageMeasurement e)
        {
            this.Invoke(new Action(() =>
            {
                lock (this._MemoryUtilizationMeasurements)
                {
                    this._MemoryUtilizationMeasurements.Add(e);

                    // after five, plot that thang!
                    if (this._MemoryUtilizationMeasurements.Count == 5)
                    {
                        var mean = this._MemoryUtilizationMeasurements.Average(m => (double) m.SystemAvailableMemory) / (1024 * 1024 /* bytes per MB */);
                        var timestamp = this._MemoryUtilizationMeasurements.Last().Timestamp;
                        
                        this._MemoryUtilizationMeasurements.Clear();
                        
                        var shouldReset = false;
                        // Series[0] is the only series the designer gives this chart.
                        var sysAvailMemorySeries = this.systemAvailableMemoryChart.Series[0];
                        sysAvailMemorySeries.Points.Add(new DataPoint(timestamp.ToOADate(), mean));

                        // Caps the series at 60 points, which covers 300 samples because each
                        // point summarizes five.
                        while (sysAvailMemorySeries.Points.Count > 60)
                        {
                            shouldReset = true;
                            sysAvailMemorySeries.Points.RemoveAt(0);
                        }

                        if (shouldReset)
                        {
                            this.systemAvailableMemoryChart.ResetAutoValues();
                        }
                    }

                }
            }));
        }
        /// <summary>
        /// Buffers per-process samples. On each fifth sample it finds new processes by name,
        /// registers them with SystemStats, adds series for processes it has not seen, and plots
        /// each process's mean private working set in MB.
        /// </summary>
        private void _SysStats_OnProcessMemoryUtilizationMeasurementTaken(object sender,
            Dictionary<ProcessDto, IProcessMemoryUsageMeasurement> e)
        {
            this.Invoke(new Action(() =>
            {
                var addedMonitoredProcesses = new List<ProcessDto>();
                
                // ok, we need to scan for any new processes to watch, since the user
                // likely has opened a new instance of Chrome, Media Player or SignageContent
                var mySessId = Process.GetCurrentProcess().SessionId;
                
                lock (this._ProcessMemoryMeasurements)
                {
                    this._ProcessMemoryMeasurements.Add(e);

                    if (_ProcessMemoryMeasurements.Count == 5)
                    {
                        // take the newly collected entries and try to compute processMemoryUtilizationChart deltas
                        foreach (var processName in _WatchProcessByName)
                        {
                            // Get all processes for the current session -- our purpose here
                            // isn't to monitor MageMediaPlayer processes started by SignageContent
                            // for another user. But this is how *this* proc.SessionId argument would work.
                            addedMonitoredProcesses.AddRange(Process.GetProcessesByName(processName)
                                .Where(p => p.SessionId == mySessId)
                                .Select(ProcessDto.FromProcess));
                        }
                        
                        // Takes the filled batch and starts a new buffer, so samples collected for
                        // newly added processes go into the next batch.
                        var forGraph = this._ProcessMemoryMeasurements;
                        this._ProcessMemoryMeasurements = new List<Dictionary<ProcessDto, IProcessMemoryUsageMeasurement>>(5);
                        AddProcessesToMonitor(addedMonitoredProcesses);

                        // may need to add new Series to processMemoryUtilizationChart and monitor new processes
                        // for user-interest purposes
                        foreach (var p in forGraph.SelectMany(m => m.Keys).Distinct())
                        {
                            if (!this.processMemoryUtilizationChart.Series.Any(s => (s.Tag as ProcessDto).Id == p.Id))
                            {
                                var processMemorySeries = new Series()
                                {
                                    ChartArea = "ChartArea1",
                                    ChartType = SeriesChartType.Spline,
                                    Legend = "Legend1",
                                    Name = $"{p.ProcessName} ({p.Id})",
                                    XValueType = ChartValueType.Time,
                                    Tag = p
                                };
                                this.processMemoryUtilizationChart.Series.Add(processMemorySeries);
                            }
                        }
                        
                        var toRemove = new List<Series>(this.processMemoryUtilizationChart.Series.Count);
                        var shouldResetAutoValues = false;
                        // Each series is matched to its samples through the ProcessDto in Tag. A
                        // series with no sample in this batch gets no new point.
                        foreach (var s in this.processMemoryUtilizationChart.Series)
                        {
                            var p = (s.Tag as ProcessDto);
                            var means = new List<double>(5);
                            // DateTime.Now is only a placeholder. Whenever at least one sample is
                            // found it is replaced by the timestamp of the last one found in batch
                            // order, and if none is found no point is added.
                            var timestamp = DateTime.Now;
                            
                            // find our five sample points for the process (if any)
                            foreach (var measurement in forGraph)
                            {
                                var measurementForProcess = measurement.FirstOrDefault(set => set.Key.Id == p.Id).Value;

                                // if not found, that's totally okay -- maybe this process isn't up and yet doesn't become
                                // up until another second is passed -- who knows, this is our job to watch for.
                                if (measurementForProcess != null)
                                {
                                    means.Add((measurementForProcess.PrivateWorkingSet / (1024 * 1024 /* bytes per MB */)));
                                    timestamp = measurementForProcess.Timestamp;
                                }
                            }
                            
                            
                            
                            if (means.Count > 0)
                            {
                                s.Points.Add(new DataPoint(timestamp.ToOADate(), means.Average()));
                            }

                            // The cutoff is computed separately for each series, so at the
                            // five-minute edge its value can differ slightly from one series to
                            // the next.
                            var removeEverythingBefore = DateTime.Now.AddMinutes(-5).ToOADate();
                            
                            // unconditionally remove old series points
                            while (s.Points.Count > 0 && s.Points[0].XValue < removeEverythingBefore)
                            {
                                shouldResetAutoValues = true;
                                s.Points.RemoveAt(0);
                            }
                            
                            // A series with no points is removed, and that includes a series
                            // seeded in the constructor whose process has not reported yet. The
                            // series is added again later, with an empty history, if its Id shows
                            // up in a batch.
                            if (s.Points.Count < 1)
                            {
                                shouldResetAutoValues = true;
                                toRemove.Add(s);
                            }
                        }
                        
                        foreach (var s in toRemove)
                        {
                            shouldResetAutoValues = true;
                            this.processMemoryUtilizationChart.Series.Remove(s);
                        }

                        if (shouldResetAutoValues)
                        {
                            this.processMemoryUtilizationChart.ResetAutoValues();
                        }
                    }
                }
            }));
        }
        /// <summary>
        /// Plots two series from the same five samples: the mean PercentProcessorTime, and the mean
        /// ProcessorQueueLength as a percentage of the logical processor count.
        /// </summary>
        private void _SysStats_OnCpuUtilizationMeasurementTaken(object sender,
            ICpuUsageMeasurement e)
        {
            this.Invoke(new Action(() =>
            {
                lock (_CpuUtilizationMeasurements)
                {
                    _CpuUtilizationMeasurements.Add(e);

                    if (_CpuUtilizationMeasurements.Count == 5)
                    {
                        
                        var mean = _CpuUtilizationMeasurements.Average(m => m.PercentProcessorTime);
                        var timestamp = _CpuUtilizationMeasurements.Last().Timestamp;
                        
                        // processor queue length as a percentage of the processor count, plotted as a second series
                        var queueMeanProportional = (_CpuUtilizationMeasurements.Average(m => m.ProcessorQueueLength) / Environment.ProcessorCount) * 100.0;
                        
                        _CpuUtilizationMeasurements.Clear();

                        // Both series are trimmed to 60 points, and a single reset covers them
                        // both.
                        var shouldDoGraphReset = false;
                        var cpuSeries = this.CpuUtilizationChart.Series[0];
                        cpuSeries.Points.Add(new DataPoint(timestamp.ToOADate(), mean));

                        while (cpuSeries.Points.Count > 60)
                        {
                            shouldDoGraphReset = true;
                            cpuSeries.Points.RemoveAt(0);
                        }

                        var queueLengthSeries = this.CpuUtilizationChart.Series[1];
                        queueLengthSeries.Points.Add(new DataPoint(timestamp.ToOADate(), queueMeanProportional));
                        
                        while (queueLengthSeries.Points.Count > 60)
                        {
                            shouldDoGraphReset = true;
                            queueLengthSeries.Points.RemoveAt(0);
                        }

						if (shouldDoGraphReset)
						{
							this.CpuUtilizationChart.ResetAutoValues();
						}
                    }
                }
            }));
        }

        #endregion
        #region Events
        #region StatisticsGraph
        // deal with /min/restore
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            if (m.Msg == WM_SYSCOMMAND)
            {
                // this command may contain also other information in the low order 4 bits (not part of this)
                // so set them to zero
                // lower order 4 bits are reserved for interal use
                int wParam = (m.WParam.ToInt32() & 0xFFF0);

                if (wParam == SC_MINIMIZE) //the minimize button was pressed
                {
                    // Returning without calling base.WndProc swallows the minimize request, so the
                    // window keeps its size and position and is only made transparent.
                    this.Opacity = 0;
                    return;
                }
            }

            base.WndProc(ref m);
        }
        
        /// <summary>
        /// <para>
        ///     Makes our graphing window visible again (since minimizing only
        ///     hides it) and brings it to the top of the Z-Index.
        /// </para>
        /// </summary>
        public void ReAppearWindow()
        {
            // Undoes the Opacity = 0 set in WndProc when the window is minimized.
            this.Opacity = 1;
            this.BringToFront();
        }
        
        private void StatisticsGraph_KeyDown(object sender,
            KeyEventArgs e)
        {
            // Ctrl+Alt+D brings the window back. KeyPreview, set in the designer, lets the form
            // see the key before its child charts do, and SuppressKeyPress stops the keystroke
            // from going any further.
            if (e.Control && e.Alt && e.KeyCode == Keys.D)
            {
                this.ReAppearWindow();
                e.SuppressKeyPress = true;
            }
        }
        #endregion
        #endregion
    }
}
