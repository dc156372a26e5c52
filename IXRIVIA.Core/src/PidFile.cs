using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace IXRIVIA.Core
{
    /// <summary>
    /// A file in the run folder naming a running process: its first line is the process id, the
    /// lines after it are key=value metadata. A per-session file carries the session id in its name,
    /// so each session has its own. Disposing the PidFile that Create wrote deletes the file.
    /// </summary>
    public class PidFile : IDisposable
    {
        private readonly bool _owned;
        private bool _disposed;

        private PidFile(string path, int processId, Dictionary<string, string> metadata, bool owned)
        {
            Path = path;
            ProcessId = processId;
            Metadata = metadata;
            _owned = owned;
        }

        public string Path { get; }

        public int ProcessId { get; }

        public Dictionary<string, string> Metadata { get; }

        /// <summary>
        /// True while the file is there and the process it names is still running.
        /// </summary>
        public bool Exists
        {
            get
            {
                if (ProcessId <= 0 || !File.Exists(Path))
                {
                    return false;
                }

                try
                {
                    using (var process = Process.GetProcessById(ProcessId))
                    {
                        return !process.HasExited;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public static string GetPath(string name, bool perSession, int? sessionId = null)
        {
            var fileName = perSession ? $"{name}.{sessionId ?? Process.GetCurrentProcess().SessionId}.pid" : $"{name}.pid";
            return System.IO.Path.Combine(PathResolver.RunPath, fileName);
        }

        /// <summary>
        /// Writes the file for the current process, replacing one left by an earlier process.
        /// </summary>
        public static PidFile Create(string name, bool perSession, IDictionary<string, string> metadata = null)
        {
            Directory.CreateDirectory(PathResolver.RunPath);

            var path = GetPath(name, perSession);
            var processId = Process.GetCurrentProcess().Id;
            var values = new Dictionary<string, string>(metadata ?? new Dictionary<string, string>());
            var lines = new[] { processId.ToString() }.Concat(values.Select(kv => $"{kv.Key}={kv.Value}"));
            File.WriteAllLines(path, lines);

            return new PidFile(path, processId, values, true);
        }

        /// <summary>
        /// Loads the file of the given name; a missing or unreadable file gives a PidFile whose
        /// Exists is false.
        /// </summary>
        public static PidFile Load(string name, bool perSession, int? sessionId)
        {
            return Load(GetPath(name, perSession, sessionId));
        }

        public static PidFile Load(string path)
        {
            var processId = 0;
            var metadata = new Dictionary<string, string>();

            try
            {
                var lines = File.ReadAllLines(path);
                if (lines.Length > 0)
                {
                    int.TryParse(lines[0].Trim(), out processId);
                }

                foreach (var line in lines.Skip(1))
                {
                    var separator = line.IndexOf('=');
                    if (separator > 0)
                    {
                        metadata[line.Substring(0, separator)] = line.Substring(separator + 1);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            return new PidFile(path, processId, metadata, false);
        }

        /// <summary>
        /// Every file of that name in the run folder: the shared one and those of each session.
        /// </summary>
        public static IEnumerable<PidFile> LoadPidFiles(string name)
        {
            if (!Directory.Exists(PathResolver.RunPath))
            {
                return Enumerable.Empty<PidFile>();
            }

            return Directory.GetFiles(PathResolver.RunPath, $"{name}.*pid")
                .Where(path =>
                {
                    var fileName = System.IO.Path.GetFileName(path);
                    return fileName == $"{name}.pid" || int.TryParse(fileName.Substring(name.Length + 1, fileName.Length - name.Length - 5), out _);
                })
                .Select(path => Load(path))
                .ToList();
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            if (_owned)
            {
                try
                {
                    File.Delete(Path);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
