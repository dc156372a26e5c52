/*
 * Keeps a shared XML manifest of installed packages under the common application-data folder and
 * runs every read or write of it inside a machine-wide named mutex, so separate processes and
 * sessions take turns. The single instance is created during static initialisation and builds the
 * manifest paths there. Each public manifest operation passes a delegate to the generic
 * DoProtectedWork, which opens or creates the mutex, waits up to WaitTimeout milliseconds, runs
 * the delegate and releases the mutex. A per-thread flag lets a delegate that calls back into
 * DoProtectedWork run without waiting again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Xml.Serialization;

namespace IXRIVIA.Core
{
	public class PackageManager
	{
        public enum ReportingCode
        {
            InvalidPackageAssembly = 200,
            UnknownException = 201,
            CannotCreateDirectory = 202,
            GACInstallFailed = 203,
            ProtectedWorkTimeout = 204
        }

        /// <summary>
        /// Static, but assigned by the instance constructor; every manifest operation reads them.
        /// </summary>
        private static string _ManifestFolder;
        private static string _ManifestPath;
        /// <summary>
        /// Runs while the static initialiser of _Instance executes, which comes before _MutexName,
        /// _Padlock and _WaitTimeout in the text, so those still hold default values here and must
        /// not be used. An exception while creating the folder is caught, so it only surfaces later
        /// when the manifest is read or written.
        /// </summary>
        private PackageManager()
        {
            _ManifestFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXRIVIA Media Network");
            _ManifestPath = Path.Combine(_ManifestFolder, "packages.xml");
	        try
	        {
                if (!Directory.Exists(_ManifestFolder))
                    Directory.CreateDirectory(_ManifestFolder);
	        }
	        catch(Exception)
	        {
                
	        }
        }

        /// <summary>
        /// Milliseconds passed to Mutex.WaitOne by the manifest operations; starts at 60000, and -1
        /// waits without limit.
        /// </summary>
        public int WaitTimeout
        {
            get
            {
                lock (_Padlock)
                {
                    return _WaitTimeout;
                }
            }
            set
            {
                lock (_Padlock)
                {
                    _WaitTimeout = value;
                }
            }
        }

        /// <summary>
        /// Per thread and false by default on each thread; true only while this thread holds the
        /// mutex inside DoProtectedWork.
        /// </summary>
        [ThreadStatic]
        private static bool _Protected;

        private static PackageManager _Instance = new PackageManager();

        /// <summary>
        /// The Global\ prefix puts the mutex in the machine-wide namespace, so processes in
        /// different logon sessions share it.
        /// </summary>
        private static string _MutexName = @"Global\IXRIVIAPackageManager";

        private static object _Padlock = new object();
        private static int _WaitTimeout = 60000;

        public static PackageManager Instance
        {
            get { return _Instance; }
        }

        public void InstallPackageManagerToGAC()
        {
        }

	    public List<PackageManifestItem> GetInstalledPackages()
	    {
            // If the lock is not acquired within WaitTimeout, the result is default(T), which is
            // null here.
            return DoProtectedWork(WaitTimeout, _MutexName, () =>
	        {
	            var manifest = PackageManifest.CreateOrOpen(_ManifestPath);
	            return manifest.Packages;
	        }, () => { });
        }

        public void AssertPackageInstalled(Guid guid)
        {
            var result = DoProtectedWork(WaitTimeout, _MutexName, () =>
            {
                var manifest = PackageManifest.CreateOrOpen(_ManifestPath);
                return manifest.Packages.FirstOrDefault(p => p.Guid == guid);
            }, () => { });
            // Null both when no package has that Guid and when the wait timed out; both cases
            // throw.
            if (result == null)
                throw new InvalidOperationException();
        }

        public void RegisterInstalledPackage(IPackage p)
	    {
            // CreateOrOpen, so the first registration can also create the manifest file.
            DoProtectedWork(WaitTimeout, _MutexName, () =>
            {
                var manifest = PackageManifest.CreateOrOpen(_ManifestPath);
                manifest.AddOrUpdatePackage(p).Save();
            }, () => { });
        }

	    public void UnregisterInstalledPackage(IPackage p)
	    {
	        DoProtectedWork(WaitTimeout, _MutexName, () =>
	        {
	            // Open rather than CreateOrOpen: there is nothing to remove when no manifest
	            // exists.
	            var manifest = PackageManifest.Open(_ManifestPath);
	            manifest.RemovePackage(p).Save();
	        }, () => { });
	    }

        /// <summary>
        /// Executes work in a protected area so multiple applications cannot cross process.
        /// </summary>
        /// <typeparam name="T">Return type of the work performed.</typeparam>
        /// <param name="timeout">The time to wait to aquire lock'</param>
        /// <param name="resourceName">The named resource required for aquiring lock.</param>
        /// <param name="work">The work to perform in the locked state.</param>
        /// <param name="onFail">Callback triggered when operation fails to complete.</param>
        /// <returns>The result of the work performed.</returns>
        /// <exception cref="System.Threading.WaitHandleCannotBeOpenedException"/>
        /// <exception cref="System.ObjectDisposedException"/>
        /// <exception cref="System.InvalidOperationException"/>
        public T DoProtectedWork<T>(int timeout, string resourceName, Func<T> work, Action onFail)
        {
            // for reentrant protected work on this thread, return without waiting for lock
            if (_Protected)
            {
                // Nested call on a thread that already holds a lock: the work runs under that
                // outer lock, even if resourceName names a different mutex.
                return work();
            }

            // variables for mutex creation
            bool createdNew = false;
            // Granting Everyone full control lets processes running under other accounts open and
            // wait on the same named mutex.
            var allowEveryoneRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                MutexRights.FullControl, AccessControlType.Allow);
            var securitySettings = new MutexSecurity();
            securitySettings.AddAccessRule(allowEveryoneRule);

            using (var writerMutex = new Mutex(false, resourceName, out createdNew, securitySettings))
            {
                bool lockSignaled = false;
                
                try
                {
                    // try to aquire the lock 
                    try
                    {
                        // Timeout is in milliseconds; -1 waits until the mutex is free.
                        lockSignaled = writerMutex.WaitOne(timeout, false);
                        // tell the caller we couldn't aquire lock
                        if (!lockSignaled)
                        {
                            _Protected = false;
                            if (onFail != null)
                                onFail();
                            return default(T);
                        }
                    }
                    // previous locker panicked
                    catch (AbandonedMutexException e)
                    {
                        // The wait still gives this thread ownership, so the work runs. The
                        // manifest may have been left half-written by the previous holder.
                        lockSignaled = true;
                    }

                    // Set only after acquiring, so that nested calls from inside work skip the
                    // wait.
                    _Protected = true;
                    return work();
                }
                finally
                {
                    // Releasing a mutex this thread does not own throws, so release happens only
                    // after a successful wait.
                    if (lockSignaled)
                    {
                        writerMutex.ReleaseMutex();
                        _Protected = false;
                    }
                }
            }
        }

        public void DoProtectedWork(Action work)
	    {
	        // Waits without limit on the default mutex; the bool return only fits the generic
	        // signature.
	        DoProtectedWork<bool>(-1, _MutexName, () =>
	        {
	            work();
	            return false;
	        }, null);
	    }

        public void DoProtectedWork(int timeout, Action work)
	    {
            DoProtectedWork<bool>(timeout, _MutexName, () =>
            {
                work();
                return false;
            }, null);
        }

	    public void DoProtectedWork(int timeout, string resourceName, Action work)
	    {
            DoProtectedWork<bool>(timeout, resourceName, () =>
            {
                work();
                return false;
            }, null);
        }

	    public void DoProtectedWork(int timeout, string resourceName, Action work, Action onFail)
	    {
            DoProtectedWork<bool>(timeout, resourceName, () =>
            {
                work();
                return false;
            }, onFail);
        }
    }
}
