/*
 * Keeps named string values as files called `<name>.key` in a NamedValueCache directory under the
 * root storage path, where each file's whole text is the value. An in-memory dictionary is loaded
 * from those files at construction, and every lookup reads from memory under `lock (this)`. One
 * static FileSystemWatcher forwards file events through static events to every constructed
 * instance. Each instance then re-reads the affected file and raises its own OnKey* events and the
 * per-key KeyWatcher events. SetValue and DeleteValue update memory and raise events first, then
 * touch the file. The file event that follows therefore usually finds nothing new.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

using IXRIVIA.Core;

namespace IXRIVIA
{
    public class NamedValueCache
    {
        // manage the singleton
        private static NamedValueCache _instance = null;

        /// <summary>
        /// Created lazily on first access; that first access also runs the static constructor,
        /// which prepares the directory and starts the watcher.
        /// </summary>
        public static NamedValueCache Instance
        {
            get
            {
                if (_instance == null)
                {
                    // create singleton instance
                    _instance = new NamedValueCache();
                }
                return _instance;
            }
        }

        /// <summary>
        /// These static events connect the single static watcher to every instance, because each
        /// constructor subscribes its handlers to them.
        /// </summary>
        private static event EventHandler<FileSystemEventArgs> OnChanged;

        private static event EventHandler<FileSystemEventArgs> OnCreated;

        private static event EventHandler<FileSystemEventArgs> OnDeleted;

        private static event EventHandler<RenamedEventArgs> OnRenamed;

        /// <summary>
        /// The public OnKey* events fire both for writes made through this class and for file
        /// changes made by other processes.
        /// </summary>
        public event EventHandler<KeyChangedEventArgs> OnKeyChanged;

        public event EventHandler<KeyCreatedEventArgs> OnKeyCreated;

        public event EventHandler<KeyDeletedEventArgs> OnKeyDeleted;

        /// <summary>
        /// ThrowOnIllegalKeyWrite compares this list against the lowercased key name, so entries
        /// must be lowercase, and any casing of this name is then blocked.
        /// </summary>
        public static readonly IReadOnlyList<string> ReadOnlyKeyNames = new List<string>() { "cef_enable_diagnostics_object" };

        // our store
        private static readonly string NamedValueCacheBasePath;

        /// <summary>
        /// This matches single characters for IsFeatureFlagEnabled and covers only ASCII A–Z, so
        /// any other uppercase letter is lowercased without a leading underscore.
        /// </summary>
        private static readonly Regex UpperCaseLetterRegex = new Regex("[A-Z]", RegexOptions.Compiled);
        // our filesystem watcher
        private static readonly FileSystemWatcher _watcher;

        /// <summary>
        /// Keys are file names without the `.key` extension, compared case-sensitively.
        /// ReloadAllKeys replaces the whole dictionary.
        /// </summary>
        private Dictionary<string, string> _cache;

        /// <summary>
        /// Holds one KeyWatcher per key, created on demand by the indexer; entries are never
        /// removed.
        /// </summary>
        private readonly Dictionary<string, KeyWatcher> _watchers;

        /// <summary>
        /// Failures while creating the directory are ignored here.
        /// </summary>
        static NamedValueCache()
        {
            NamedValueCacheBasePath = Path.Combine(PathResolver.RootStoragePath, "NamedValueCache");
            if (!Directory.Exists(NamedValueCacheBasePath))
            {
                try
                {
                    // don't raise any events for directory creation
                    Directory.CreateDirectory(NamedValueCacheBasePath);
                }
                catch (Exception)
                {
                }
            }
            // Only `*.key` files directly in the store directory are watched. The FileName filter
            // is what yields create, delete and rename notifications, and LastWrite yields content
            // changes.
            _watcher = new FileSystemWatcher()
            {
                Path = NamedValueCacheBasePath,
                NotifyFilter = NotifyFilters.LastWrite
                             | NotifyFilters.FileName
                             | NotifyFilters.CreationTime,
                Filter = "*.key"
            };
            _watcher.Changed += NamedValueCache_OnChanged;
            _watcher.Created += NamedValueCache_OnCreated;
            _watcher.Deleted += NamedValueCache_OnDeleted;
            _watcher.Renamed += NamedValueCache_OnRenamed;
            // Raising starts only after all four handlers are attached.
            _watcher.EnableRaisingEvents = true;
        }

        private static void NamedValueCache_OnRenamed(object source, RenamedEventArgs e) => OnRenamed?.Invoke(source, e);

        private static void NamedValueCache_OnDeleted(object source, FileSystemEventArgs e) => OnDeleted?.Invoke(source, e);

        private static void NamedValueCache_OnCreated(object source, FileSystemEventArgs e) => OnCreated?.Invoke(source, e);

        private static void NamedValueCache_OnChanged(object source, FileSystemEventArgs e) => OnChanged?.Invoke(source, e);

        /// <summary>
        /// Refreshes the file's metadata, ignoring errors, then sleeps 10 ms to give the writer a
        /// short moment before the handler reads the file.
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

        /// <summary>
        /// Called before any state changes, so a blocked key leaves both the cache and disk
        /// untouched.
        /// </summary>
        private static void ThrowOnIllegalKeyWrite(string keyName)
        {
            if (ReadOnlyKeyNames.Contains(keyName.ToLower()))
            {
                throw new AccessViolationException($"cannot write to read-only {nameof(NamedValueCache)} key `{keyName}`");
            }
        }

        /// <summary>
        /// Handlers are subscribed before the initial load, so file events from then on reach this
        /// instance.
        /// </summary>
        public NamedValueCache()
        {
            _watchers = new Dictionary<string, KeyWatcher>();

            OnChanged += NamedValueCache__onChanged;
            OnCreated += NamedValueCache__onCreated;
            OnDeleted += NamedValueCache__onDeleted;
            OnRenamed += NamedValueCache__onRenamed;

            // populate initial cache
            ReloadAllKeys();
        }

        /// <summary>
        /// A rename is handled as a deletion of the old name plus a creation or change of the new
        /// name, each only if it ends in `.key`. For example, renaming `b.key` to `c.key` removes
        /// `b` with deletion events and loads `c` with creation events. Renaming `a.tmp` to `b.key`
        /// only loads `b`.
        /// </summary>
        private void NamedValueCache__onRenamed(object sender, RenamedEventArgs e)
        {
            try
            {
                lock (this)
                {
                    if (!string.IsNullOrEmpty(e.OldName) && e.OldName.EndsWith(".key"))
                    {
                        var keyName = Path.GetFileNameWithoutExtension(e.OldName);
                        if (this._cache.ContainsKey(keyName))
                        {
                            var oldValue = this._cache[keyName];
                            this._cache.Remove(keyName);
                            var args = new KeyDeletedEventArgs() { Key = keyName, OldValue = oldValue };
                            this.OnKeyDeleted?.Invoke(sender, args);
                            if (_watchers.ContainsKey(keyName)) _watchers[keyName].RaiseDeletedEvent(sender, args);
                        }
                    }
                    if (!string.IsNullOrEmpty(e.Name) && e.Name.EndsWith(".key"))
                    {
                        var keyName = Path.GetFileNameWithoutExtension(e.Name);
                        // ReloadKey raises the KeyWatcher change event only when the value
                        // differs, and OnKeyChanged below uses the same test, so renaming over an
                        // identical value raises nothing.
                        if (this._cache.ContainsKey(keyName))
                        {
                            var oldValue = this._cache[keyName];
                            // ReloadKey already raises the watcher's own events, so only the
                            // instance event is raised here.
                            this.ReloadKey(keyName);
                            var newValue = this._cache[keyName];
                            if (oldValue != newValue)
                            {
                                var args = new KeyChangedEventArgs() { Key = keyName, OldValue = oldValue, NewValue = newValue };
                                this.OnKeyChanged?.Invoke(sender, args);
                            }
                        }
                        else
                        {
                            // ReloadKey adds the entry and raises the watcher's Created event. If
                            // the file is already gone, the indexer lookup throws and the outer
                            // catch drops the event.
                            this.ReloadKey(keyName);
                            var args = new KeyCreatedEventArgs() { Key = keyName, NewValue = this._cache[keyName] };
                            this.OnKeyCreated?.Invoke(sender, args);
                        }
                    }
                }
            }
            catch (Exception) { }

        }

        /// <summary>
        /// A deletion is reported even for keys no longer cached, with OldValue null. After
        /// DeleteValue has removed the entry, it is this uncached branch that raises the instance
        /// OnKeyDeleted.
        /// </summary>
        private void NamedValueCache__onDeleted(object sender, FileSystemEventArgs e)
        {
            try
            {
                lock (this)
                {
                    if (!string.IsNullOrEmpty(e.Name) && e.Name.EndsWith(".key"))
                    {
                        var keyName = Path.GetFileNameWithoutExtension(e.Name);
                        if (this._cache.ContainsKey(keyName))
                        {
                            var oldValue = this._cache[keyName];
                            this._cache.Remove(keyName);
                            var args = new KeyDeletedEventArgs() { Key = keyName, OldValue = oldValue };
                            this.OnKeyDeleted?.Invoke(sender, args);
                            if (_watchers.ContainsKey(keyName)) _watchers[keyName].RaiseDeletedEvent(sender, args);
                        }
                        else
                        {
                            // just raise the event w/o any concern
                            var args = new KeyDeletedEventArgs() { Key = keyName, OldValue = null };
                            this.OnKeyDeleted?.Invoke(sender, args);
                            if (_watchers.ContainsKey(keyName)) _watchers[keyName].RaiseDeletedEvent(sender, args);
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// The wait runs outside the lock, so other cache calls are not blocked during the 10 ms
        /// sleep.
        /// </summary>
        private void NamedValueCache__onCreated(object sender, FileSystemEventArgs e)
        {
            // wait for io to complete first
            FlushIoAndWait(e.FullPath);
            try
            {
                lock (this)
                {
                    if (!string.IsNullOrEmpty(e.Name) && e.Name.EndsWith(".key"))
                    {
                        var keyName = Path.GetFileNameWithoutExtension(e.Name);
                        // After SetValue("x", "1") on a new key, the cache already holds "1", so
                        // ReloadKey reads the same "1" and no event is raised here; repeated file
                        // notifications for one write end the same way.
                        if (this._cache.ContainsKey(keyName))
                        {
                            var oldValue = this._cache[keyName];
                            this.ReloadKey(keyName);
                            var newValue = this._cache[keyName];
                            if (oldValue != newValue)
                            {
                                var args = new KeyChangedEventArgs() { Key = keyName, OldValue = oldValue, NewValue = newValue };
                                this.OnKeyChanged?.Invoke(sender, args);
                            }
                        }
                        else
                        {
                            this.ReloadKey(keyName);
                            var args = new KeyCreatedEventArgs() { Key = keyName, NewValue = this._cache[keyName] };
                            this.OnKeyCreated?.Invoke(sender, args);
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// This mirrors the created handler, except that a key not yet cached raises KeyChanged
        /// with OldValue null rather than KeyCreated.
        /// </summary>
        private void NamedValueCache__onChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                FlushIoAndWait(e.FullPath);
                lock (this)
                {
                    if (!string.IsNullOrEmpty(e.Name) && e.Name.EndsWith(".key"))
                    {
                        var keyName = Path.GetFileNameWithoutExtension(e.Name);
                        if (this._cache.ContainsKey(keyName))
                        {
                            var oldValue = this._cache[keyName];
                            this.ReloadKey(keyName);
                            var newValue = this._cache[keyName];
                            if (oldValue != newValue)
                            {
                                var args = new KeyChangedEventArgs() { Key = keyName, OldValue = oldValue, NewValue = newValue };
                                this.OnKeyChanged?.Invoke(sender, args);
                            }
                        }
                        else
                        {
                            this.ReloadKey(keyName);
                            var args = new KeyChangedEventArgs() { Key = keyName, OldValue = null, NewValue = this._cache[keyName] };
                            this.OnKeyChanged?.Invoke(sender, args);
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// returns whether or not the given `featureName` has been flagged/enabled in the software or not.
        /// if the given `featureName` is not known to the software, this will return false
        /// </summary>
        /// <param name="featureName"></param>
        /// <returns></returns>
        public bool IsFeatureFlagEnabled(string featureName)
        {
            // https://stackoverflow.com/a/9173038
            featureName = featureName.Replace("/", "__");
            // Converts the feature name into a key: "/" becomes "__", and each uppercase letter
            // after the first character becomes "_" plus its lowercase. For example, "Ui/DarkMode"
            // becomes "Ui__DarkMode" and then "ui___dark_mode".
            var keyName = "";
            for(int i = 0; i < featureName.Length; i++)
            {
                if(i != 0 ) // no [ _ ] prefix on the first character in the string
                {
                    if(UpperCaseLetterRegex.IsMatch($"{featureName[i]}"))
                    {
                        keyName = $"{keyName}_{char.ToLower(featureName[i])}";
                        continue;
                    }
                }

                // we need to convert all camel-cased (upper-and lower-cased) key names to all lower-cased key names
                keyName = $"{keyName}{char.ToLower(featureName[i])}";
            }
            // A missing or empty value falls back to "false". The comparison ignores case, so
            // "TRUE" enables the flag while "1" or "yes" do not.
            return (this.GetValueOrDefault(keyName, "false").ToLower() == "true");
        }

        /// <summary>
        /// Events are raised inside the lock, so handlers run while it is held; the same thread may
        /// call back into the cache, while other threads wait. With isPersistent false, the value
        /// lives only in memory until the next ReloadAllKeys replaces the dictionary.
        /// </summary>
        public void SetValue(string name, string value, bool isPersistent = true)
        {
            ThrowOnIllegalKeyWrite(name);

            lock (this)
            {
                // do watchers
                KeyWatcher watcher = _watchers.ContainsKey(name) ? _watchers[name] : null;

                // do cache
                if (!this._cache.ContainsKey(name))
                {
                    // The entry is added before the events, so a handler calling GetValue already
                    // sees the new value.
                    this._cache.Add(name, value);
                    var args = new KeyCreatedEventArgs() { Key = name, NewValue = value };
                    this.OnKeyCreated?.Invoke(this, args);
                    watcher?.RaiseCreatedEvent(this, args);
                    // raised here: the file event that follows finds this value already cached
                }
                else
                {
                    // Here the events fire before the assignment below, so a handler calling
                    // GetValue still gets the old value.
                    var args = new KeyChangedEventArgs() { Key = name, OldValue = _cache[name], NewValue = value };
                    this.OnKeyChanged?.Invoke(this, args);
                    watcher?.RaiseChangedEvent(this, args);
                    this._cache[name] = value;
                    // raised here: the file event that follows finds this value already cached
                }

                // do permanent storage
                if (isPersistent)
                {
                    try
                    {
                        // update our store
                        var path = Path.Combine(NamedValueCacheBasePath, $"{name}.key");
                        // Write failures are ignored, and memory then keeps the new value while
                        // the file keeps the old one.
                        File.WriteAllText(path, value);
                        // the events were raised above .. the file event finds no change
                    }
                    catch (Exception)
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Only the KeyWatcher is notified here, with the cached old value; the instance
        /// OnKeyDeleted comes later from the file deletion event. A key that was never cached
        /// raises nothing here, but its file is still deleted if present.
        /// </summary>
        public void DeleteValue(string name)
        {
            ThrowOnIllegalKeyWrite(name);

            lock (this)
            {
                // do watchers
                KeyWatcher watcher = _watchers.ContainsKey(name) ? _watchers[name] : null;

                // do cache
                if (this._cache.ContainsKey(name))
                {
                    watcher?.RaiseDeletedEvent(this, new KeyDeletedEventArgs() { Key = name, OldValue = _cache[name] });
                    // no need to raise the event here .. the filesystemwatcher will handle it
                    this._cache.Remove(name);
                }

                // do permanent storage
                try
                {
                    var path = Path.Combine(NamedValueCacheBasePath, $"{name}.key");
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Null means the key is absent, while an existing key with an empty value returns "".
        /// </summary>
        public string GetValue(string name)
        {
            lock (this)
            {
                return this._cache.ContainsKey(name) ? this._cache[name] : null;
            }
        }

        /// <summary>
        /// An empty value is treated the same as a missing one, so `a.key` containing "" returns
        /// defaultValue.
        /// </summary>
        public string GetValueOrDefault(string name, string defaultValue)
        {
            var value = this.GetValue(name);
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
            return defaultValue;
        }

        public bool KeyExists(string name)
        {
            lock (this)
            {
                return this._cache.ContainsKey(name);
            }
        }

        /// <summary>
        /// Re-reads one key from disk and raises only KeyWatcher events, leaving the instance
        /// events to the callers. It returns true whenever the file exists, even if the value did
        /// not change. It returns false when the file is missing or any exception occurs, including
        /// a missing file for a key that was never cached, where the indexer lookup throws.
        /// </summary>
        public bool ReloadKey(string name)
        {
            try
            {
                lock (this)
                {
                    var path = Path.Combine(NamedValueCacheBasePath, $"{name}.key");
                    KeyWatcher watcher = _watchers.ContainsKey(name) ? _watchers[name] : null;
                    if (File.Exists(path))
                    {
                        var newValue = File.ReadAllText(path);
                        if (!this._cache.ContainsKey(name))
                        {
                            watcher?.RaiseCreatedEvent(this, new KeyCreatedEventArgs() { Key = name, NewValue = newValue });
                            this._cache.Add(name, newValue);
                        }
                        else
                        {
                            var oldValue = this._cache[name];
                            if (newValue != oldValue)
                            {
                                watcher?.RaiseChangedEvent(this, new KeyChangedEventArgs() { Key = name, OldValue = oldValue, NewValue = newValue });
                                this._cache[name] = newValue;
                            }
                        }
                        return true;
                    }
                    else
                    {
                        watcher?.RaiseDeletedEvent(this, new KeyDeletedEventArgs() { Key = name, OldValue = this._cache[name] });
                        this._cache.Remove(name);
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the dictionary from every `*.key` file without raising events, discarding
        /// values set with isPersistent false. Read errors are not caught, so they reach the
        /// caller, including the constructor.
        /// </summary>
        public void ReloadAllKeys()
        {
            lock (this)
            {
                var files = Directory.EnumerateFiles(NamedValueCacheBasePath, "*.key");
                this._cache = new Dictionary<string, string>(files.Count());
                foreach (var file in files)
                {
                    this._cache.Add(Path.GetFileNameWithoutExtension(file), File.ReadAllText(file));
                }
            }
        }

        /// <summary>
        /// Returns a snapshot taken under the lock, so later changes do not appear in the array.
        /// </summary>
        public string[] GetKeys()
        {
            lock (this)
            {
                return _cache.Keys.ToArray();
            }
        }

        /// <summary>
        /// Returns the same KeyWatcher for the same key on every call, creating it the first time.
        /// Its Value is read live through GetValue.
        /// </summary>
        public KeyWatcher this[string key]
        {
            get
            {
                lock (this)
                {
                    if (!_watchers.ContainsKey(key))
                    {
                        _watchers.Add(key, new KeyWatcher() { Key = key, Cache = this });
                    }

                    return _watchers[key];
                }
            }
        }
    }
}
