using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using IXRIVIA;

namespace IXRIVIA.Core
{
    /// <summary>
    /// Process-wide singleton that serializes access to the package manifest across every process
    /// on the machine through one named mutex.
    /// </summary>
    public class PackageManager
    {
        /// <summary>
        /// One minute. After this, callers get default(T) instead of waiting on another holder.
        /// </summary>
        const int WAIT_TIMEOUT_MS = 60000;

        /// <summary>
        /// The "Global\" prefix makes the mutex visible across all sessions, so services and user
        /// sessions share one lock.
        /// </summary>
        const string _MutexName = @"Global\IXRIVIAPackageManager";

        static string _ManifestFolder;
        static string _ManifestPath;

        /// <summary>
        /// Built eagerly, so the manifest paths below are set before any instance member can run.
        /// </summary>
        static readonly PackageManager _Instance = new PackageManager();

        /// <summary>
        /// Per thread: only the thread that holds the mutex may skip it for nested calls.
        /// </summary>
        [ThreadStatic]
        static bool _Protected;

        /// <summary>
        /// Singleton instance of the package manager
        /// </summary>
        public static PackageManager Instance => _Instance;

        private PackageManager()
        {
            // The manifest lives under the all-users data folder, so every account resolves the
            // same file.
            _ManifestFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXRIVIA Media Network");
            _ManifestPath = Path.Combine(_ManifestFolder, "packages.xml");

            try
            {
                // Folder creation failures are ignored here; later manifest I/O fails on its own
                // and is handled there.
                if (!Directory.Exists(_ManifestFolder))
                    Directory.CreateDirectory(_ManifestFolder);
            }
            catch (Exception) { }
        }

        public List<PackageManifestItem> GetInstalledPackages()
        {
            // Returns null when the lock cannot be taken within the timeout; an error reading the
            // manifest is thrown.
            return DoProtectedWork(WAIT_TIMEOUT_MS, _MutexName,

                () => { return PackageManifest.CreateOrOpen(_ManifestPath).Packages; },

                () =>
                {
                    return;
                }
            );
        }

        /// <summary>
        /// Runs work while holding the named mutex and returns its result, or default(T) on timeout;
        /// an exception of work is thrown to the caller. If this thread is already inside protected
        /// work, work runs directly, so nested calls do not wait on a lock held further up.
        /// </summary>
        private T DoProtectedWork<T>(int timeout, string resourceName, Func<T> work, Action onFail)
        {
            if (_Protected)
            {
                return work();
            }

            // Granting everyone full control lets processes under other accounts open and wait on
            // the same mutex instead of failing with access denied.
            MutexAccessRule rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
            MutexSecurity security = new MutexSecurity();
            security.AddAccessRule(rule);

            using (Mutex mutex = new Mutex(false, resourceName, out bool created, security))
            {
                bool locked = false;

                try
                {
                    try
                    {
                        // False as the second argument means no synchronization-context exit while
                        // waiting.
                        locked = mutex.WaitOne(timeout, false);

                        if (!locked)
                        {
                            _Protected = false;

                            onFail?.Invoke();

                            return default(T);
                        }
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex is still granted to this thread, so it must be
                        // treated as held and released below.
                        locked = true;
                    }

                    // Set only after the lock is held, so nested calls inside work skip
                    // re-acquisition.
                    _Protected = true;

                    return work();
                }
                finally
                {
                    // Release only when owned; releasing an unowned mutex throws.
                    if (locked)
                    {
                        mutex.ReleaseMutex();
                        _Protected = false;
                    }
                }
            }
        }

        /// <summary>
        /// Runs an action under the shared lock; the bool result is a placeholder and is discarded.
        /// </summary>
        public void DoProtectedWork(int timeout, Action work)
        {
            DoProtectedWork<bool>(timeout, _MutexName, () => { work(); return false; }, null);
        }

    }
}
