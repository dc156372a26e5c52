/*
 * Keeps string values in memory, one per key, mirrored from *.key files in a folder under the root
 * storage path: the file name without its extension is the key and the file text is the value. One
 * static FileSystemWatcher forwards file events through private static events to every cache
 * instance. Each instance reloads the affected key under a lock on itself and raises cache-wide
 * events, plus per-key events through the KeyWatcher objects the indexer hands out. SetValue and
 * DeleteValue change memory first and then the file, so the watcher reports the same change back
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using IXRIVIA.Core;

namespace IXRIVIA
{
    /// <summary>
    /// The setters are internal, so only the cache fills in the key and values before an event is
    /// raised.
    /// </summary>
    public abstract class NamedValueCacheKeyEventArgs
    {
        public string Key { get; internal set; }
    }

    public class KeyChangedEventArgs : NamedValueCacheKeyEventArgs
    {
        public string OldValue { get; internal set; }
        public string NewValue { get; internal set; }
    }

    public class KeyCreatedEventArgs : NamedValueCacheKeyEventArgs
    {
        public string NewValue { get; internal set; }
    }

    public class KeyDeletedEventArgs : NamedValueCacheKeyEventArgs
    {
        public string OldValue { get; internal set; }
    }

    /// <summary>
    /// A per-key handle for subscribing to one key's events. Value reads the cache live on every
    /// access and is null while the key is absent.
    /// </summary>
    public class KeyWatcher
    {
        internal NamedValueCache Cache { get; set; }

        public string Key { get; internal set; }

        public string Value => Cache.GetValue(Key);

        public event EventHandler<KeyChangedEventArgs> Changed;

        public event EventHandler<KeyCreatedEventArgs> Created;

        public event EventHandler<KeyDeletedEventArgs> Deleted;


        /// <summary>
        /// The cache calls these Raise methods while it holds its own lock. Monitor locks are
        /// re-entrant, so a handler on the same thread can still call GetValue or SetValue.
        /// </summary>
        internal void RaiseChangedEvent(object sender, KeyChangedEventArgs e)
        {
            Changed?.Invoke(sender, e);
        }

        internal void RaiseCreatedEvent(object sender, KeyCreatedEventArgs e)
        {
            Created?.Invoke(sender, e);
        }

        internal void RaiseDeletedEvent(object sender, KeyDeletedEventArgs e)
        {
            Deleted?.Invoke(sender, e);
        }
    }

    public class NamedValueCache
    {
        /// <summary>
        /// Created on first access to Instance. The constructor is public, though, so other
        /// instances can exist, and each of them subscribes to the shared file events.
        /// </summary>
        private static NamedValueCache _instance;

        /// <summary>
        /// Replaced as a whole by ReloadAllKeys; every other member reads and writes it under
        /// lock(this).
        /// </summary>
        private Dictionary<string, string> _cache;
        /// <summary>
        /// Holds one KeyWatcher per key, created on demand by the indexer and never removed, so
        /// subscriptions survive a key being deleted and created again.
        /// </summary>
        private readonly Dictionary<string, KeyWatcher> _watchers;
        private static readonly string NamedValueCacheBasePath;

        public static NamedValueCache Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new NamedValueCache();
                }

                return _instance;
            }
        }

        static NamedValueCache()
        {
            NamedValueCacheBasePath = Path.Combine(PathResolver.RootStoragePath, "NamedValueCache");

            if (!Directory.Exists(NamedValueCacheBasePath))
            {
                try
                {
                    Directory.CreateDirectory(NamedValueCacheBasePath);
                }
                catch (Exception)
                {
                }
            }

            // FileName in the notify filter reports creates, deletes and renames, and LastWrite
            // reports content changes. Only *.key files are reported.
            _watcher = new FileSystemWatcher
            {
                Path = NamedValueCacheBasePath,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                Filter = "*.key"
            };

            _watcher.Changed += NamedValueCache_OnChanged;
            _watcher.Created += NamedValueCache_OnCreated;
            _watcher.Deleted += NamedValueCache_OnDeleted;
            _watcher.Renamed += NamedValueCache_OnRenamed;

            // Turned on after the handlers are attached, so no event is raised before the static
            // events are wired up.
            _watcher.EnableRaisingEvents = true;
        }

        public NamedValueCache()
        {
            _watchers = new Dictionary<string, KeyWatcher>();

            // These handlers are never removed, so each instance stays reachable through the
            // static events and gets file events for as long as the process runs.
            OnChanged += NamedValueCache__onChanged;
            OnCreated += NamedValueCache__onCreated;
            OnDeleted += NamedValueCache__onDeleted;
            OnRenamed += NamedValueCache__onRenamed;

            // Fills _cache from disk; the other members assume _cache is not null once
            // construction ends.
            ReloadAllKeys();
        }

        /// <summary>
        /// Treats a rename as removing the old name and then creating or changing the new one.
        /// Either side may fall outside *.key: renaming "a.tmp" to "a.key" runs only the second
        /// half, and renaming "a.key" to "a.bak" runs only the first.
        /// </summary>
        private void NamedValueCache__onRenamed(object sender, RenamedEventArgs e)
        {
            try
            {
                lock (this)
                {
                    if (!string.IsNullOrEmpty(e.OldName) && e.OldName.EndsWith(".key"))
                    {
                        var key = Path.GetFileNameWithoutExtension(e.OldName);

                        if (_cache.ContainsKey(key))
                        {
                            var oldValue = _cache[key];
                            _cache.Remove(key);
                            var args = new KeyDeletedEventArgs { Key = key, OldValue = oldValue };
                            OnKeyDeleted?.Invoke(sender, args);

                            if (_watchers.ContainsKey(key))
                            {
                                _watchers[key].RaiseDeletedEvent(sender, args);
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(e.Name) && e.Name.EndsWith(".key"))
                    {
                        var key = Path.GetFileNameWithoutExtension(e.Name);

                        // If the key was already cached, Changed is raised only when the reloaded
                        // text differs from the old text.
                        if (_cache.ContainsKey(key))
                        {
                            var oldValue = _cache[key];
                            ReloadKey(key);
                            var newValue = _cache[key];

                            if (oldValue != newValue)
                            {
                                var args = new KeyChangedEventArgs { Key = key, OldValue = oldValue, NewValue = newValue };
                                OnKeyChanged?.Invoke(sender, args);

                                if (_watchers.ContainsKey(key))
                                {
                                    _watchers[key].RaiseChangedEvent(sender, args);
                                }
                            }
                        }
                        else
                        {
                            ReloadKey(key);
                            var args = new KeyCreatedEventArgs { Key = key, NewValue = _cache[key] };
                            OnKeyCreated?.Invoke(sender, args);

                            if (_watchers.ContainsKey(key))
                            {
                                _watchers[key].RaiseCreatedEvent(sender, args);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Drops the key when its file is removed. If the key was no longer cached, as after
        /// DeleteValue, Deleted is still raised, with OldValue null.
        /// </summary>
        private void NamedValueCache__onDeleted(object sender, FileSystemEventArgs e)
        {
            try
            {
                lock (this)
                {
                    if (!string.IsNullOrEmpty(e.Name) && e.Name.EndsWith(".key"))
                    {
                        var key = Path.GetFileNameWithoutExtension(e.Name);

                        if (_cache.ContainsKey(key))
                        {
                            var oldValue = _cache[key];
                            _cache.Remove(key);

                            var args = new KeyDeletedEventArgs { Key = key, OldValue = oldValue };
                            OnKeyDeleted?.Invoke(sender, args);

                            if (_watchers.ContainsKey(key))
                            {
                                _watchers[key].RaiseDeletedEvent(sender, args);
                            }
                        }
                        else
                        {
                            var args = new KeyDeletedEventArgs { Key = key, OldValue = null };
                            OnKeyDeleted?.Invoke(sender, args);

                            if (_watchers.ContainsKey(key))
                            {
                                _watchers[key].RaiseDeletedEvent(sender, args);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void NamedValueCache__onCreated(object sender, FileSystemEventArgs e)
        {
            // Runs before the lock is taken, so the 10 ms pause does not block other cache calls.
            FlushIoAndWait(e.FullPath);

            try
            {

                lock (this)
                {
                    if (!string.IsNullOrEmpty(e.Name) && e.Name.EndsWith(".key"))
                    {
                        var key = Path.GetFileNameWithoutExtension(e.Name);

                        // A Created event for a key already in memory, such as one just written by
                        // SetValue, raises Changed only when the disk text differs. An echo of the
                        // same value raises nothing.
                        if (_cache.ContainsKey(key))
                        {
                            var oldValue = _cache[key];
                            ReloadKey(key);
                            var newValue = _cache[key];

                            if (oldValue != newValue)
                            {
                                var args = new KeyChangedEventArgs { Key = key, OldValue = oldValue, NewValue = newValue };
                                OnKeyChanged?.Invoke(sender, args);

                                if (_watchers.ContainsKey(key))
                                {
                                    _watchers[key].RaiseChangedEvent(sender, args);
                                }
                            }

                        }
                        else
                        {
                            // If the file vanished or could not be read, ReloadKey returns false
                            // and the indexer below throws KeyNotFoundException. The outer catch
                            // absorbs it, so no event is raised.
                            ReloadKey(key);
                            var args = new KeyCreatedEventArgs { Key = key, NewValue = _cache[key] };
                            OnKeyCreated?.Invoke(sender, args);

                            if (_watchers.ContainsKey(key))
                            {
                                _watchers[key].RaiseCreatedEvent(sender, args);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Refreshes the file's metadata and sleeps 10 ms to give the writer a short head start
        /// before the file is read. Errors from the refresh are ignored.
        /// </summary>
        private static void FlushIoAndWait(string fileToFlush)
        {
            try
            {
                new FileInfo(fileToFlush).Refresh();
            }
            catch (Exception)
            {
            }

            Thread.Sleep(10);
        }

        private void NamedValueCache__onChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                FlushIoAndWait(e.FullPath);

                lock (this)
                {
                    if (!string.IsNullOrEmpty(e.Name) && e.Name.EndsWith(".key"))
                    {
                        var key = Path.GetFileNameWithoutExtension(e.Name);

                        if (_cache.ContainsKey(key))
                        {
                            var oldValue = _cache[key];
                            ReloadKey(key);
                            var newValue = _cache[key];

                            if (oldValue != newValue)
                            {
                                var args = new KeyChangedEventArgs { Key = key, OldValue = oldValue, NewValue = newValue };
                                OnKeyChanged?.Invoke(sender, args);

                                if (_watchers.ContainsKey(key))
                                {
                                    _watchers[key].RaiseChangedEvent(sender, args);
                                }
                            }
                        }
                        else
                        {
                            // A Changed event for a key not yet cached raises KeyChanged with
                            // OldValue null, not KeyCreated as the Created handler does.
                            ReloadKey(key);
                            var args = new KeyChangedEventArgs { Key = key, OldValue = null, NewValue = _cache[key] };
                            OnKeyChanged?.Invoke(sender, args);

                            if (_watchers.ContainsKey(key))
                            {
                                _watchers[key].RaiseChangedEvent(sender, args);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Raises no event itself. When it writes the file, the watcher's echo finds the cached
        /// value already equal and stays silent. With isPersistent false the value lives only in
        /// memory and is lost at the next ReloadAllKeys.
        /// </summary>
        public void SetValue(string name, string value, bool isPersistent = true)
        {
            lock (this)
            {
                if (!_cache.ContainsKey(name))
                {
                    _cache.Add(name, value);
                }
                else
                {
                    _cache[name] = value;
                }

                if (isPersistent)
                {
                    try
                    {
                        // The name becomes a file name, so it must be valid as one. A failed write
                        // is ignored, leaving memory and disk different.
                        File.WriteAllText(Path.Combine(NamedValueCacheBasePath, name + ".key"), value);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Removes the key from memory first, so the watcher's later Deleted event takes the branch
        /// that reports OldValue null.
        /// </summary>
        public void DeleteValue(string name)
        {
            lock (this)
            {
                if (_cache.ContainsKey(name))
                {
                    _cache.Remove(name);
                }

                try
                {
                    var nameOnDisk = Path.Combine(NamedValueCacheBasePath, name + ".key");
                    if (File.Exists(nameOnDisk))
                    {
                        File.Delete(nameOnDisk);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public string GetValue(string name)
        {
            lock (this)
            {
                if (_cache.ContainsKey(name))
                {
                    return _cache[name];
                }

                return null;
            }
        }

        /// <summary>
        /// An empty string counts as missing here, whereas GetValue returns "" unchanged.
        /// </summary>
        public string GetValueOrDefault(string name, string defaultValue)
        {
            var result = GetValue(name);
            if (!string.IsNullOrEmpty(result))
            {
                return result;
            }

            return defaultValue;
        }

        public bool KeyExists(string name)
        {
            lock (this)
            {
                return _cache.ContainsKey(name);
            }
        }

        /// <summary>
        /// Returns true only when the file exists and was read. A missing file leaves any cached
        /// value as it was, and read errors return false.
        /// </summary>
        public bool ReloadKey(string name)
        {
            try
            {
                lock (this)
                {
                    var nameOnDisk = Path.Combine(NamedValueCacheBasePath, name + ".key");
                    if (File.Exists(nameOnDisk))
                    {
                        var value = File.ReadAllText(nameOnDisk);

                        if (!_cache.ContainsKey(name))
                        {
                            _cache.Add(name, value);
                        }
                        else
                        {
                            _cache[name] = value;
                        }

                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Replaces the whole dictionary and raises no events. Keys stored with isPersistent false
        /// are dropped, and read errors are not caught here.
        /// </summary>
        public void ReloadAllKeys()
        {
            lock (this)
            {
                var files = Directory.EnumerateFiles(NamedValueCacheBasePath, "*.key");
                _cache = new Dictionary<string, string>(files.Count());

                foreach (var keyFile in files)
                {
                    _cache.Add(Path.GetFileNameWithoutExtension(keyFile), File.ReadAllText(keyFile));
                }
            }
        }

        public string[] GetKeys()
        {
            lock (this)
            {
                return _cache.Keys.ToArray();
            }
        }

        /// <summary>
        /// Always returns the same KeyWatcher for a key. It also works for keys that do not exist
        /// yet, so a subscriber can catch their Created event.
        /// </summary>
        public KeyWatcher this[string key]
        {
            get
            {
                lock (this)
                {
                    if (!_watchers.ContainsKey(key))
                    {
                        _watchers.Add(key, new KeyWatcher { Key = key, Cache = this });
                    }

                    return _watchers[key];
                }
            }
        }


        #region OnChanged

        public event EventHandler<KeyChangedEventArgs> OnKeyChanged;

        #endregion


        #region OnCreated

        public event EventHandler<KeyCreatedEventArgs> OnKeyCreated;

        #endregion


        #region OnDeleted

        public event EventHandler<KeyDeletedEventArgs> OnKeyDeleted;

        #endregion


        #region FileSystemWatcher Event Hooks

        static readonly FileSystemWatcher _watcher;

        /// <summary>
        /// These private static events fan the single watcher's events out to the handlers of every
        /// instance.
        /// </summary>
        private static event EventHandler<FileSystemEventArgs> OnChanged;
        private static event EventHandler<FileSystemEventArgs> OnCreated;
        private static event EventHandler<FileSystemEventArgs> OnDeleted;
        private static event EventHandler<RenamedEventArgs> OnRenamed;

        private static void NamedValueCache_OnRenamed(object source, RenamedEventArgs e)
        {
            OnRenamed?.Invoke(source, e);
        }

        private static void NamedValueCache_OnDeleted(object source, FileSystemEventArgs e)
        {
            OnDeleted?.Invoke(source, e);
        }

        private static void NamedValueCache_OnCreated(object source, FileSystemEventArgs e)
        {
            OnCreated?.Invoke(source, e);
        }

        private static void NamedValueCache_OnChanged(object source, FileSystemEventArgs e)
        {
            OnChanged?.Invoke(source, e);
        }

        #endregion
    }
}
