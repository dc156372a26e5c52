/*
 * An inter-process lock built on an open file handle: TryAcquireLock opens the lock file with no
 * sharing, and Dispose closes it and deletes both files. Both methods lock the instance, so
 * acquire and release on one object do not interleave. Acquiring again while held returns true
 * without reopening, and Dispose without a held lock does nothing.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace IXRIVIA.Persistence.Common
{
    /// <summary>
    /// Holds the lock file open with no sharing while the lock is held, and writes the owning
    /// process id beside it in "&lt;lock file&gt;.pid". Dispose closes and deletes both.
    /// </summary>
    public class FileLock : ILock
    {
        private readonly string _path;
        private FileStream _stream;

        public FileLock(string path)
        {
            _path = path;
        }

        public bool TryAcquireLock()
        {
            lock (this)
            {
                // The lock is not counted: any number of successful calls are undone by one
                // Dispose.
                if (_stream != null)
                {
                    return true;
                }

                try
                {
                    // With FileShare.None, an attempt by another process while this handle is open
                    // fails with an IOException, which is the "not acquired" result.
                    _stream = new FileStream(_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    File.WriteAllText(_path + ".pid", Process.GetCurrentProcess().Id.ToString());
                    return true;
                }
                catch (IOException)
                {
                    // Also reached when writing the .pid file fails after the open, so the lock
                    // file is not left held.
                    _stream?.Dispose();
                    _stream = null;
                    return false;
                }
                catch (UnauthorizedAccessException)
                {
                    return false;
                }
            }
        }

        public void Dispose()
        {
            lock (this)
            {
                if (_stream == null)
                {
                    return;
                }

                _stream.Dispose();
                _stream = null;
                try
                {
                    // The .pid file is deleted before the lock file; an IOException from either
                    // delete is ignored, so a file in use can be left behind.
                    File.Delete(_path + ".pid");
                    File.Delete(_path);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
