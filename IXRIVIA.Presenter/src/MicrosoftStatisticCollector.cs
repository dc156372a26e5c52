/*
 * Owns the native PDH queries for its whole lifetime: one fixed query for processor time and queue
 * length, one for the three disk counters across every physical disk, and one query per process
 * id, opened on first use. Each Collect method first refreshes its query, then reads formatted
 * values. Rate values are computed from the previous sample, which is why the constructor takes a
 * first one. Memory is read straight from GlobalMemoryStatusEx, and Dispose closes every query.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace IXRIVIA
{
    /// <summary>
    /// Collects the measurements from the Windows performance counters (PDH) and the memory status
    /// of kernel32. Rate counters need two samples, so the first sample of a collector reads zero;
    /// <see cref="SystemStats"/> does not record the first tick of a run.
    /// </summary>
    public class MicrosoftStatisticCollector : IStatisticCollector
    {
        /// <summary>
        /// Query handle for the two processor counters below.
        /// </summary>
        private readonly IntPtr _cpuQuery;
        private readonly IntPtr _processorTimeCounter;
        private readonly IntPtr _processorQueueLengthCounter;
        /// <summary>
        /// Query handle for the three disk counters, each using the (*) wildcard so it covers every
        /// disk instance.
        /// </summary>
        private readonly IntPtr _diskQuery;
        private readonly IntPtr _diskQueueLengthCounter;
        private readonly IntPtr _diskTimeCounter;
        private readonly IntPtr _diskIdleTimeCounter;
        /// <summary>
        /// Maps a process id to its query handle (Key) and counter handle (Value); an entry is
        /// removed once its process can no longer be read.
        /// </summary>
        private readonly Dictionary<int, KeyValuePair<IntPtr, IntPtr>> _processQueries = new Dictionary<int, KeyValuePair<IntPtr, IntPtr>>();
        private bool _disposed;

        public MicrosoftStatisticCollector()
        {
            ThrowIfFailed(NativeMethods.PdhOpenQuery(null, IntPtr.Zero, out _cpuQuery));
            ThrowIfFailed(NativeMethods.PdhAddEnglishCounter(_cpuQuery, @"\Processor(_Total)\% Processor Time", IntPtr.Zero, out _processorTimeCounter));
            ThrowIfFailed(NativeMethods.PdhAddEnglishCounter(_cpuQuery, @"\System\Processor Queue Length", IntPtr.Zero, out _processorQueueLengthCounter));
            // First raw sample; its status is not checked.
            NativeMethods.PdhCollectQueryData(_cpuQuery);

            ThrowIfFailed(NativeMethods.PdhOpenQuery(null, IntPtr.Zero, out _diskQuery));
            ThrowIfFailed(NativeMethods.PdhAddEnglishCounter(_diskQuery, @"\PhysicalDisk(*)\Avg. Disk Queue Length", IntPtr.Zero, out _diskQueueLengthCounter));
            ThrowIfFailed(NativeMethods.PdhAddEnglishCounter(_diskQuery, @"\PhysicalDisk(*)\% Disk Time", IntPtr.Zero, out _diskTimeCounter));
            ThrowIfFailed(NativeMethods.PdhAddEnglishCounter(_diskQuery, @"\PhysicalDisk(*)\% Idle Time", IntPtr.Zero, out _diskIdleTimeCounter));
            // Same first sample for the disk query.
            NativeMethods.PdhCollectQueryData(_diskQuery);
        }

        public ICpuUsageMeasurement CollectCpuUsageMeasurement()
        {
            // Both counters are read from this one collect, so the queue length and processor time
            // come from the same sample.
            ThrowIfFailed(NativeMethods.PdhCollectQueryData(_cpuQuery));
            return new CpuUsageMeasurement(DateTime.Now, ReadDouble(_processorQueueLengthCounter), ReadDouble(_processorTimeCounter));
        }

        public ISystemMemoryUsageMeasurement CollectSystemMemoryUsageMeasurement()
        {
            // GlobalMemoryStatusEx requires dwLength to be set to the struct size before the call.
            var status = new NativeMethods.MEMORYSTATUSEX { dwLength = (uint) Marshal.SizeOf(typeof(NativeMethods.MEMORYSTATUSEX)) };
            if (!NativeMethods.GlobalMemoryStatusEx(ref status))
            {
                // GetLastWin32Error is meaningful because the import sets SetLastError.
                throw new InvalidOperationException($"GlobalMemoryStatusEx failed with {Marshal.GetLastWin32Error()}");
            }
            // Both values are in bytes.
            return new SystemMemoryUsageMeasurement(DateTime.Now, status.ullTotalPhys, status.ullAvailPhys);
        }

        /// <summary>
        /// Throws <see cref="InvalidOperationException"/> when the process is gone.
        /// </summary>
        public IProcessMemoryUsageMeasurement CollectProcessMemoryUsageMeasurement(int pid)
        {
            // A cached query is used as it is; the process name is looked up only when the query
            // is first opened.
            if (!_processQueries.TryGetValue(pid, out var query))
            {
                string name;
                try
                {
                    using (var process = Process.GetProcessById(pid))
                    {
                        name = process.ProcessName;
                    }
                }
                catch (ArgumentException ex)
                {
                    // GetProcessById throws ArgumentException when no process has this id.
                    throw new InvalidOperationException($"process {pid} is not running", ex);
                }

                ThrowIfFailed(NativeMethods.PdhOpenQuery(null, IntPtr.Zero, out var handle));
                // "Process V2" names its instances "name:pid", so the counter stays on this process
                if (NativeMethods.PdhAddEnglishCounter(handle, $@"\Process V2({name}:{pid})\Working Set - Private", IntPtr.Zero, out var counter) != 0)
                {
                    // The new query is closed before throwing, so no handle leaks when the counter
                    // cannot be added.
                    NativeMethods.PdhCloseQuery(handle);
                    throw new InvalidOperationException($"process {pid} has no performance counters");
                }
                query = new KeyValuePair<IntPtr, IntPtr>(handle, counter);
                _processQueries.Add(pid, query);
            }

            // A failed collect or read closes and forgets the query; the next call for this id
            // opens a new one and throws if the process is gone.
            if (NativeMethods.PdhCollectQueryData(query.Key) != 0 ||
                NativeMethods.PdhGetFormattedCounterValue(query.Value, NativeMethods.PDH_FMT_LARGE, out _, out var value) != 0)
            {
                NativeMethods.PdhCloseQuery(query.Key);
                _processQueries.Remove(pid);
                throw new InvalidOperationException($"process {pid} is not running");
            }
            // The private working set in bytes, read from the union's 64-bit integer member.
            return new ProcessMemoryUsageMeasurement(DateTime.Now, value.largeValue);
        }

        public IEnumerable<IDiskUsageMeasurement> CollectDiskUsageMeasurement()
        {
            // The three counters come from this one collect, so they describe the same interval.
            ThrowIfFailed(NativeMethods.PdhCollectQueryData(_diskQuery));
            var queueLengths = ReadArray(_diskQueueLengthCounter);
            var diskTimes = ReadArray(_diskTimeCounter);
            var idleTimes = ReadArray(_diskIdleTimeCounter);
            var now = DateTime.Now;
            var measurements = new List<IDiskUsageMeasurement>();
            // Disks are taken from the queue-length results; the _Total aggregate is skipped, so
            // two disks give exactly two measurements.
            foreach (var disk in queueLengths)
            {
                if (disk.Key == "_Total")
                {
                    continue;
                }
                // A disk missing from the other results gets 0 for that value, because TryGetValue
                // sets its out value to the default.
                diskTimes.TryGetValue(disk.Key, out var diskTime);
                idleTimes.TryGetValue(disk.Key, out var idleTime);
                measurements.Add(new DiskUsageMeasurement(now, disk.Key, disk.Value, diskTime, idleTime));
            }
            return measurements;
        }

        /// <summary>
        /// Calls after the first do nothing; closing a query also frees the counters added to it,
        /// so counter handles are not closed one by one.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            NativeMethods.PdhCloseQuery(_cpuQuery);
            NativeMethods.PdhCloseQuery(_diskQuery);
            foreach (var query in _processQueries.Values)
            {
                NativeMethods.PdhCloseQuery(query.Key);
            }
            _processQueries.Clear();
        }

        private static void ThrowIfFailed(uint status)
        {
            if (status != 0)
            {
                // The status is shown as eight hexadecimal digits.
                throw new InvalidOperationException($"performance counter call failed with 0x{status:X8}");
            }
        }

        /// <summary>
        /// The counter's value; zero while a rate counter has only one sample.
        /// </summary>
        private static double ReadDouble(IntPtr counter)
        {
            // Any failure status also yields 0, so callers cannot tell a failed read from a real
            // zero.
            return NativeMethods.PdhGetFormattedCounterValue(counter, NativeMethods.PDH_FMT_DOUBLE | NativeMethods.PDH_FMT_NOCAP100, out _, out var value) == 0
                ? value.doubleValue
                : 0;
        }

        /// <summary>
        /// Returns instance name to value; the dictionary is empty when the counter has no
        /// instances or any call fails.
        /// </summary>
        private static Dictionary<string, double> ReadArray(IntPtr counter)
        {
            var values = new Dictionary<string, double>();
            uint size = 0;
            // The first call passes no buffer, only to learn the size needed; PDH_MORE_DATA is the
            // expected answer.
            var status = NativeMethods.PdhGetFormattedCounterArray(counter, NativeMethods.PDH_FMT_DOUBLE | NativeMethods.PDH_FMT_NOCAP100, ref size, out _, IntPtr.Zero);
            if (status != NativeMethods.PDH_MORE_DATA)
            {
                return values;
            }

            // The buffer holds the item structs followed by the name strings they point to, so it
            // is larger than count items and the names must be read before it is freed.
            var buffer = Marshal.AllocHGlobal((int) size);
            try
            {
                if (NativeMethods.PdhGetFormattedCounterArray(counter, NativeMethods.PDH_FMT_DOUBLE | NativeMethods.PDH_FMT_NOCAP100, ref size, out var count, buffer) != 0)
                {
                    return values;
                }
                var itemSize = Marshal.SizeOf(typeof(NativeMethods.PDH_FMT_COUNTERVALUE_ITEM));
                for (var i = 0; i < count; i++)
                {
                    // Items are read one by one at offsets of i × itemSize from the start of the
                    // buffer.
                    var item = (NativeMethods.PDH_FMT_COUNTERVALUE_ITEM) Marshal.PtrToStructure(buffer + i * itemSize, typeof(NativeMethods.PDH_FMT_COUNTERVALUE_ITEM));
                    var name = Marshal.PtrToStringUni(item.szName);
                    // Status values 0 and 1 mark valid data; any other status stores 0. A repeated
                    // instance name keeps the last value.
                    values[name] = item.FmtValue.CStatus <= 1 ? item.FmtValue.doubleValue : 0;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return values;
        }

        private class CpuUsageMeasurement : ICpuUsageMeasurement
        {
            public CpuUsageMeasurement(DateTime timestamp, double processorQueueLength, double percentProcessorTime)
            {
                Timestamp = timestamp;
                ProcessorQueueLength = processorQueueLength;
                PercentProcessorTime = percentProcessorTime;
            }

            public DateTime Timestamp { get; }
            public double ProcessorQueueLength { get; }
            public double PercentProcessorTime { get; }
        }

        private class SystemMemoryUsageMeasurement : ISystemMemoryUsageMeasurement
        {
            public SystemMemoryUsageMeasurement(DateTime timestamp, ulong systemTotalMemory, ulong systemAvailableMemory)
            {
                Timestamp = timestamp;
                SystemTotalMemory = systemTotalMemory;
                SystemAvailableMemory = systemAvailableMemory;
            }

            public DateTime Timestamp { get; }
            public ulong SystemTotalMemory { get; }
            public ulong SystemAvailableMemory { get; }
        }

        private class ProcessMemoryUsageMeasurement : IProcessMemoryUsageMeasurement
        {
            public ProcessMemoryUsageMeasurement(DateTime timestamp, long privateWorkingSet)
            {
                Timestamp = timestamp;
                PrivateWorkingSet = privateWorkingSet;
            }

            public DateTime Timestamp { get; }
            public long PrivateWorkingSet { get; }
        }

        private class DiskUsageMeasurement : IDiskUsageMeasurement
        {
            public DiskUsageMeasurement(DateTime timestamp, string diskName, double averageDiskQueueLength, double percentDiskTime, double percentIdleTime)
            {
                Timestamp = timestamp;
                DiskName = diskName;
                AverageDiskQueueLength = averageDiskQueueLength;
                PercentDiskTime = percentDiskTime;
                PercentIdleTime = percentIdleTime;
            }

            public DateTime Timestamp { get; }
            public string DiskName { get; }
            public double AverageDiskQueueLength { get; }
            public double PercentDiskTime { get; }
            public double PercentIdleTime { get; }
        }

        /// <summary>
        /// P/Invoke declarations and structs for pdh.dll and kernel32.dll; struct layouts must
        /// match the native definitions field for field.
        /// </summary>
        private static class NativeMethods
        {
            public const uint PDH_FMT_LARGE = 0x00000400;
            public const uint PDH_FMT_DOUBLE = 0x00000200;
            /// <summary>
            /// Lets percentages go past 100, e.g. % Disk Time on a busy disk, instead of capping
            /// them.
            /// </summary>
            public const uint PDH_FMT_NOCAP100 = 0x00008000;
            /// <summary>
            /// The status returned when the supplied buffer is too small.
            /// </summary>
            public const uint PDH_MORE_DATA = 0x800007D2;

            /// <summary>
            /// Explicit layout mirrors the native struct: a 4-byte status, padding to 8, then a
            /// union of the value formats.
            /// </summary>
            [StructLayout(LayoutKind.Explicit)]
            public struct PDH_FMT_COUNTERVALUE
            {
                [FieldOffset(0)] public uint CStatus;
                [FieldOffset(8)] public double doubleValue;
                /// <summary>
                /// Shares offset 8 with doubleValue; the requested format decides which one holds
                /// the value.
                /// </summary>
                [FieldOffset(8)] public long largeValue;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct PDH_FMT_COUNTERVALUE_ITEM
            {
                /// <summary>
                /// Pointer to a UTF-16 instance name inside the caller's buffer; valid only while
                /// that buffer is allocated.
                /// </summary>
                public IntPtr szName;
                public PDH_FMT_COUNTERVALUE FmtValue;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct MEMORYSTATUSEX
            {
                public uint dwLength;
                public uint dwMemoryLoad;
                public ulong ullTotalPhys;
                public ulong ullAvailPhys;
                public ulong ullTotalPageFile;
                public ulong ullAvailPageFile;
                public ulong ullTotalVirtual;
                public ulong ullAvailVirtual;
                public ulong ullAvailExtendedVirtual;
            }

            [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhOpenQueryW")]
            public static extern uint PdhOpenQuery(string szDataSource, IntPtr dwUserData, out IntPtr phQuery);

            /// <summary>
            /// Takes counter paths in English on any system language, so the paths in this class
            /// work on localized Windows.
            /// </summary>
            [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhAddEnglishCounterW")]
            public static extern uint PdhAddEnglishCounter(IntPtr hQuery, string szFullCounterPath, IntPtr dwUserData, out IntPtr phCounter);

            [DllImport("pdh.dll")]
            public static extern uint PdhCollectQueryData(IntPtr hQuery);

            [DllImport("pdh.dll")]
            public static extern uint PdhGetFormattedCounterValue(IntPtr hCounter, uint dwFormat, out uint lpdwType, out PDH_FMT_COUNTERVALUE pValue);

            [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhGetFormattedCounterArrayW")]
            public static extern uint PdhGetFormattedCounterArray(IntPtr hCounter, uint dwFormat, ref uint lpdwBufferSize, out uint lpdwItemCount, IntPtr itemBuffer);

            [DllImport("pdh.dll")]
            public static extern uint PdhCloseQuery(IntPtr hQuery);

            [DllImport("kernel32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);
        }
    }
}
