/*
 * Holds a named mutex for the life of the object, to tell whether this is the only instance.
 * Without a name it uses the Guid attribute of the running assembly; a global name gets the
 * "Global\" prefix and the object's access rights. The constructor tries the mutex once, within
 * the timeout, and Dispose releases it only when it was acquired.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace IXRIVIA.DigitalSignage.Helpers
{
    class SingleInstance : IDisposable
    {
        private readonly bool _hasHandle;
        private Mutex _mutex;
        private bool disposedValue;

        public SingleInstance(string name = null, bool @global = false, int timeout = 0)
        {
            // GetValue(0) throws IndexOutOfRangeException when there is no name and the assembly
            // has no Guid attribute.
            var guidName = name ?? ((GuidAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), false).GetValue(0)).Value;
            // For the name "abc", global gives "Global\{abc}" and local leaves "abc".
            var formattedName = @global ? $"Global\\{{{guidName}}}" : guidName;
            // Full control for the Everyone group lets processes of other accounts open the global
            // mutex.
            var allowEveryoneRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
            var securitySettings = new MutexSecurity();
            securitySettings.AddAccessRule(allowEveryoneRule);

            _mutex = @global ? new Mutex(false, formattedName, out var _, securitySettings) : new Mutex(false, formattedName);
            _hasHandle = false;

            try
            {
                // The default timeout of 0 tests the mutex and returns at once.
                _hasHandle = _mutex.WaitOne(timeout, false);
            }
            catch (AbandonedMutexException)
            {
                // A mutex left by a process that ended without releasing it now belongs to this
                // thread, so it counts as acquired.
                _hasHandle = true;
            }
        }

        public bool IsSingleInstance => _hasHandle;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // ReleaseMutex must run on the thread that acquired the mutex, so Dispose must be
                // called from the constructing thread; the finalizer never releases it.
                if (disposing && _hasHandle)
                {
                    _mutex.ReleaseMutex();
                }

                _mutex = null;
                disposedValue = true;
            }
        }

        ~SingleInstance()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
