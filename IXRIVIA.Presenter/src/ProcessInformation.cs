using System.Collections;
using System.Collections.Generic;

namespace IXRIVIA
{
    /// <summary>
    /// The processes to monitor, handed as one sequence to the statistics window.
    /// </summary>
    public class ProcessInformation<T> : IEnumerable<T>
    {
        private readonly List<T> _processes;

        public ProcessInformation(params T[] processes)
        {
            _processes = new List<T>(processes);
        }

        public IEnumerator<T> GetEnumerator() => _processes.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _processes.GetEnumerator();
    }
}
