using System.Diagnostics;

namespace IXRIVIA
{
    /// <summary>
    /// The id and name of a process, kept apart from the <see cref="Process"/> object so that
    /// measurements can name a process after it has exited.
    /// </summary>
    public class ProcessDto
    {
        public int Id { get; set; }

        public string ProcessName { get; set; }

        public static ProcessDto FromProcess(Process process)
        {
            return new ProcessDto { Id = process.Id, ProcessName = process.ProcessName };
        }
    }
}
