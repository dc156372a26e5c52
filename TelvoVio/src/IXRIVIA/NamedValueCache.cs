using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using IXRIVIA.Core;

namespace IXRIVIA
{
    /// <summary>
    /// Lightweight caching mechanism that loads files as string keys.
    /// Similar to REGEDIT but is file based rather than registry based.
    /// Uses memory first, then falls back on the file.
    /// </summary>
    public class NamedValueCache
    {
        /// <summary>
        /// Detects single uppercase ASCII letters when converting feature names to key names.
        /// </summary>
        private static readonly Regex UpperCaseLetterRegex = new Regex("[A-Z]", RegexOptions.Compiled);
        /// <summary>
        /// This is a list of names that cannot be written to in the NamedValueCache class (even though regular readonly Keys are not defined)
        /// This is to prevent un-needed/insecure writing to things that are already defined in code.
        /// </summary>
        public static readonly IReadOnlyList<string> ReadOnlyKeyNames = new List<string>()
        {
            "cef_enable_diagnostics_object",
        };
        /// <summary>
        /// The singleton instance of the NamedValueCache class.
        /// </summary>
        public static NamedValueCache Instance
        {
            // Lazy creation without a lock; two threads hitting this first at once can each build
            // an instance.
            get
            {
                if (_instance == null)
                    _instance = new NamedValueCache();
                return _instance;
            }
        }
        private static NamedValueCache _instance;

        private static readonly string NamedValueCacheBasePath;

        /// <summary>
        /// Static relays so the single FileSystemWatcher can feed every NamedValueCache instance;
        /// each instance subscribes in its constructor and is never unsubscribed.
        /// </summary>
        private static event EventHandler<FileSystemEventArgs> OnChanged;
        private static event EventHandler<FileSystemEventArgs> OnCreated;
        private static event EventHandler<FileSystemEventArgs> OnDeleted;
        private static event EventHandler<RenamedEventArgs> OnRenamed;

        /// <summary>
        /// Event triggered on key changed.
        /// </summary>
        public event EventHandler<KeyChangedEventArgs> OnKeyChanged;
        /// <summary>
        /// Event triggered on key created.
        /// </summary>
        public event EventHandler<KeyCreatedEventArgs> OnKeyCreated;
        /// <summary>
        /// Event triggered on key deleted.
        /// </summary>
        public event EventHandler<KeyDeletedEventArgs> OnKeyDeleted;

        private static readonly FileSystemWatcher _watcher;

        /// <summary>
        /// Runs before any instance exists, so the storage path and watcher are ready when the
        /// first constructor reloads keys.
        /// </summary>
        static NamedValueCache()
        {
            // Set up the named values base path here
            // NamedValueCache can now be loaded before anything else in the framework
            // which means we can get access to feature flags quickly and easily and deploy
            // a new build without needing to reboot services.
            NamedValueCacheBasePath = Path.Combine(PathResolver.RootStoragePath, "NamedValueCache");

            // Build the watcher
            if (!Directory.Exists(NamedValueCacheBasePath))
            {
                // A failed directory create is ignored, but the watcher below then throws on a
                // missing path and the type fails to initialize.
                try
                {
                    Directory.CreateDirectory(NamedValueCacheBasePath);
                }
                catch (Exception)
                {

                }
            }

            // Only *.key files are watched; LastWrite and CreationTime catch rewrites, FileName
            // catches create, delete and rename.
            _watcher = new FileSystemWatcher()
            {
                Path = NamedValueCacheBasePath,
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.CreationTime,
                Filter = "*.key",
            };
            _watcher.Changed += NamedValueCache_OnChanged;
            _watcher.Created += NamedValueCache_OnCreated;
            _watcher.Deleted += NamedValueCache_OnDeleted;
            _watcher.Renamed += NamedValueCache_OnRenamed;
            _watcher.EnableRaisingEvents = true;
        }
        private static void NamedValueCache_OnRenamed(object source, RenamedEventArgs e) => OnRenamed?.Invoke(source, e);
        private static void NamedValueCache_OnDeleted(object source, FileSystemEventArgs e) => OnDeleted?.Invoke(source, e);
        private static void NamedValueCache_OnCreated(object source, FileSystemEventArgs e) => OnCreated?.Invoke(source, e);
        private static void NamedValueCache_OnChanged(object source, FileSystemEventArgs e) => OnChanged?.Invoke(source, e);

        /// <summary>
        /// Refreshes the file's metadata and pauses 10 ms so the writer that raised the event has
        /// time to finish before the file is read.
        /// </summary>
        private static void FlushIoAndWait(string fileToFlush)
        {
            try
            {
                // Refresh the file for comparison.
                new FileInfo(fileToFlush).Refresh();
            }
            catch (Exception)
            {
                // We failed. Pending file probably removed or changed.
            }
            Thread.Sleep(10);
        }

        private static void ThrowOnIllegalKeyWrite(string keyName)
        {
            if (ReadOnlyKeyNames.Contains(keyName.ToLower()))
                throw new AccessViolationException("cannot write to read-only NamedValueCache key `" + keyName + "`");
        }

        /// <summary>
        /// Default instance constructor.
        /// </summary>
        public NamedValueCache()
        {
            // Watchers must exist before ReloadAllKeys and the event subscriptions can be used.
            _watchers = new Dictionary<string, KeyWatcher>();
            OnChanged += NamedValueCache__onChanged;
            OnCreated += NamedValueCache__onCreated;
            OnDeleted += NamedValueCache__onDeleted;
            OnRenamed += NamedValueCache__onRenamed;
            ReloadAllKeys();
        }
        /// <summary>
        /// A rename is treated as a delete of the old key followed by a create or change of the new
        /// one. Renames to or from non-.key names produce only one half.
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
                        if (_cache.ContainsKey(keyName))
                        {
                            var oldVal = _cache[keyName];
                            _cache.Remove(keyName);
                            var args = new KeyDeletedEventArgs()
                            {
                                Key = keyName,
                                OldValue = oldVal,
                            };
                            OnKeyDeleted?.Invoke(sender, args);
                            if (_watchers.ContainsKey(keyName))
                                _watchers[keyName].RaiseDeletedEvent(sender, args);
                        }
                    }

                    if (!string.IsNullOrEmpty(e.Name) && e.Name.EndsWith(".key"))
                    {
                        var keyName = Path.GetFileNameWithoutExtension(e.Name);
                        if (_cache.ContainsKey(keyName))
                        {
                            var prevVal = _cache[keyName];
                            // ReloadKey raises the watcher's event; only the instance event is
                            // raised below.
                            ReloadKey(keyName);
                            var newVal = _cache[keyName];
                            if (prevVal != newVal)
                            {
                                var args = new KeyChangedEventArgs()
                                {
                                    Key = keyName,
                                    OldValue = prevVal,
                                    NewValue = newVal,
                                };
                                OnKeyChanged?.Invoke(sender, args);
                            }
                        }
                        else
                        {
                            ReloadKey(keyName);
                            var args = new KeyCreatedEventArgs()
                            {
                                Key = keyName,
                                NewValue = _cache[keyName],
                            };
                            OnKeyCreated?.Invoke(sender, args);
                        }
                    }
                }
            }
            catch (Exception)
            {
                
            }
        }
        /// <summary>
        /// A deleted file always raises OnKeyDeleted, with OldValue null when the key was not
        /// cached.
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
                        if (_cache.ContainsKey(keyName))
                        {
                            var oldVal = _cache[keyName];
                            _cache.Remove(keyName);
                            var args = new KeyDeletedEventArgs()
                            {
                                Key = keyName,
                                OldValue = oldVal,
                            };
                            OnKeyDeleted?.Invoke(sender, args);
                            if (_watchers.ContainsKey(keyName))
                                _watchers[keyName].RaiseDeletedEvent(sender, args);
                        }
                        else
                        {
                            var args = new KeyDeletedEventArgs()
                            {
                                Key = keyName,
                                OldValue = null,
                            };
                            OnKeyDeleted?.Invoke(sender, args);
                            if (_watchers.ContainsKey(keyName))
                                _watchers[keyName].RaiseDeletedEvent(sender, args);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Do nothing.
            }
        }
        private void NamedValueCache__onCreated(object sender, FileSystemEventArgs e)
        {
            // Runs before the lock so the 10 ms wait does not block other cache calls.
            FlushIoAndWait(e.FullPath);
            try
            {
                lock (this)
                {
                    if (!string.IsNullOrEmpty(e.Name) && e.Name.EndsWith(".key"))
                    {
                        var keyName = Path.GetFileNameWithoutExtension(e.Name);
                        if (_cache.ContainsKey(keyName))
                        {
                            var previousValue = _cache[keyName];
                            ReloadKey(keyName);
                            var newValue = _cache[keyName];
                            if (previousValue != newValue)
                            {
                                var args = new KeyChangedEventArgs()
                                {
                                    Key = keyName,
                                    OldValue = previousValue,
                                    NewValue = newValue,
                                };
                                OnKeyChanged?.Invoke(sender, args);
                            }
                        }
                        else
                        {
                            ReloadKey(keyName);
                            var args = new KeyCreatedEventArgs()
                            {
                                Key = keyName,
                                NewValue = _cache[keyName],
                            };
                            OnKeyCreated?.Invoke(sender, args);
                        }
                    }
                }
            }
            catch (Exception)
            {
                
            }
        }
        /// <summary>
        /// A change to an uncached key is reported as a change with OldValue null, not as a
        /// creation.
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
                        if (_cache.ContainsKey(keyName))
                        {
                            var previousValue = _cache[keyName];
                            ReloadKey(keyName);
                            var newValue = _cache[keyName];
                            if (previousValue != newValue)
                            {
                                var args = new KeyChangedEventArgs()
                                {
                                    Key = keyName,
                                    OldValue = previousValue,
                                    NewValue = newValue,
                                };
                                OnKeyChanged?.Invoke(sender, args);
                            }
                        }
                        else
                        {
                            ReloadKey(keyName);
                            var args = new KeyChangedEventArgs()
                            {
                                Key = keyName,
                                OldValue = null,
                                NewValue = _cache[keyName],
                            };
                            OnKeyChanged?.Invoke(sender, args);
                        }
                    }
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Maps a feature name to its key name: "/" becomes "__", and each uppercase letter after
        /// the first becomes "_" plus its lower case. For example "Ui/DarkMode" becomes
        /// "ui___dark_mode". Only the text "true" in any case counts as enabled; a missing or empty
        /// key is false.
        /// </summary>
        public bool IsFeatureFlagEnabled(string featureName)
        {
            featureName = featureName.Replace("/", "__");
            string featureFlagKeyName = "";
            for (int i = 0; i < featureName.Length; i++)
            {
                if (i != 0)
                    if (UpperCaseLetterRegex.IsMatch(featureName[i].ToString() ?? ""))
                    {
                        featureFlagKeyName += "_" + char.ToLower(featureName[i]);
                        continue;
                    }
                featureFlagKeyName += char.ToLower(featureName[i]);
            }
            var result = GetValueOrDefault(featureFlagKeyName, "false");
            return result.ToLower() == "true";
        }

        /// <summary>
        /// Sets the value for a key in the NamedValueCache
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <param name="isPersistent">When true, the key will also be saved to the file system backing.</param>
        public void SetValue(string name, string value, bool isPersistent = true)
        {
            // Read-only names are refused before taking the lock, so nothing in memory or on disk
            // changes.
            ThrowOnIllegalKeyWrite(name);
            lock (this)
            {
                var watcher = _watchers.ContainsKey(name) ? _watchers[name] : null;

                if (!_cache.ContainsKey(name))
                {
                    // The memory value is updated before the file write, so an in-memory value
                    // stays set even if the disk write fails.
                    _cache.Add(name, value);
                    var args = new KeyCreatedEventArgs()
                    {
                        Key = name,
                        NewValue = value,
                    };
                    // The file event that follows finds the value cached and raises nothing.
                    OnKeyCreated?.Invoke(this, args);
                    watcher?.RaiseCreatedEvent(this, args);
                }
                else
                {
                    var args = new KeyChangedEventArgs()
                    {
                        Key = name,
                        OldValue = _cache[name],
                        NewValue = value,
                    };
                    OnKeyChanged?.Invoke(this, args);
                    watcher?.RaiseChangedEvent(this, args);
                    _cache[name] = value;
                }

                // With isPersistent false the value lives only in memory and is lost on the next
                // ReloadAllKeys or file event for that key.
                if (isPersistent)
                {
                    var filePath = Path.Combine(NamedValueCacheBasePath, name + ".key");
                    try
                    {
                        // This write also triggers the file watcher, so change handlers can fire
                        // again after the call returns; a value equal to the cache raises no
                        // change there.
                        File.WriteAllText(filePath, value);
                    }
                    catch (Exception)
                    {
                        // Do nothing.
                    }
                }
            }
        }
        /// <summary>
        /// Completely removes a key from the cache.
        /// </summary>
        /// <param name="name"></param>
        public void DeleteValue(string name)
        {
            // Watcher events fire before removal, so handlers calling GetValue still see the old
            // value.
            ThrowOnIllegalKeyWrite(name);
            lock (this)
            {
                var watcher = _watchers.ContainsKey(name) ? _watchers[name] : null;

                if (_cache.ContainsKey(name))
                {
                    watcher?.RaiseDeletedEvent(this, new KeyDeletedEventArgs()
                    {
                        Key = name,
                        OldValue = _cache[name],
                    });

                    _cache.Remove(name);
                }

                try
                {
                    var filePath = Path.Combine(NamedValueCacheBasePath, name + ".key");

                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                catch (Exception)
                {
                    // Do nothing.
                }
            }
        }
        /// <summary>
        /// Gets the value for a key in the NamedValueCache.
        /// </summary>
        /// <param name="name"></param>
        /// <returns>Null if the key does not exist.</returns>
        public string GetValue(string name)
        {
            lock (this)
            {
                return _cache.ContainsKey(name) ? _cache[name] : null;
            }
        }

        /// <summary>
        /// Gets the value for a key in the NamedValueCache.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="defaultValue"></param>
        /// <returns>Default string value (string.Empty default -> <paramref name="defaultValue"/>) if the value for the key is null or empty, or if the key does not exist.</returns>
        public string GetValueOrDefault(string name, string defaultValue)
        {
            // An empty stored value is treated the same as a missing key.
            var value = GetValue(name);
            if (string.IsNullOrEmpty(value))
                return defaultValue;
            return value;
        }

        /// <summary>
        /// Checks if a key currently exists in this cache.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool KeyExists(string name)
        {
            lock (this)
            {
                return _cache.ContainsKey(name);
            }
        }

        /// <summary>
        /// Reloads a key from the disk.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool ReloadKey(string name)
        {
            // Returns true only when the file exists and was read; any exception, including a
            // missing key on the delete path, returns false.
            try
            {
                lock (this)
                {
                    var filePath = Path.Combine(NamedValueCacheBasePath, name + ".key");
                    var watcher = _watchers.ContainsKey(name) ? _watchers[name] : null;

                    if (File.Exists(filePath))
                    {
                        var value = File.ReadAllText(filePath);
                        // The key did not exist before.
                        if (!_cache.ContainsKey(name))
                        {
                            watcher?.RaiseCreatedEvent(this, new KeyCreatedEventArgs()
                            {
                                Key = name,
                                NewValue = value,
                            });
                            _cache.Add(name, value);
                        }
                        else
                        {
                            var prevValue = _cache[name];
                            if (value != prevValue)
                            {
                                watcher?.RaiseChangedEvent(this, new KeyChangedEventArgs()
                                {
                                    Key = name,
                                    OldValue = prevValue,
                                    NewValue = value,
                                });
                                _cache[name] = value;
                            }
                        }

                        return true;
                    }
                    else
                    {
                        // When the file is gone and the key was never cached, the index throws and
                        // the method returns false with no event.
                        watcher?.RaiseDeletedEvent(this, new KeyDeletedEventArgs()
                        {
                            Key = name,
                            OldValue = _cache[name],
                        });
                        _cache.Remove(name);
                    }
                }
            }
            catch (Exception)
            {

            }
            return false;
        }
        /// <summary>
        /// Reloads every current key in this cache from the disk.
        /// </summary>
        public void ReloadAllKeys()
        {
            // Replaces the whole dictionary without raising any events; keys that vanished or
            // changed are not reported.
            lock (this)
            {
                // The file list is enumerated twice, once to count and once to read, so files
                // changing in between can make the count differ.
                var files = Directory.EnumerateFiles(NamedValueCacheBasePath, "*.key");
                _cache = new Dictionary<string, string>(files.Count());
                foreach (var file in files)
                {
                    _cache.Add(Path.GetFileNameWithoutExtension(file), File.ReadAllText(file));
                }
            }
        }
        /// <summary>
        /// Gets an array containing all of the keys that currently exist in this cache.
        /// </summary>
        /// <returns></returns>
        public string[] GetKeys()
        {
            lock (this)
            {
                return _cache.Keys.ToArray();
            }
        }

        /// <summary>
        /// Gets the <see cref="KeyWatcher"/> for a specified key.
        /// One <see cref="KeyWatcher"/> instance is created per key that is watched, and then re-used in subsequent calls.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public KeyWatcher this[string key]
        {
            get
            {
                lock (this)
                {
                    // One watcher per key name, created on first access even if the key does not
                    // exist, and kept for the life of the cache.
                    if (!_watchers.ContainsKey(key)) _watchers.Add(key, new KeyWatcher()
                    {
                        Key = key,
                        Cache = this,
                    });
                    return _watchers[key];
                }
            }
        }
        /// <summary>
        /// Maps the name of each key to its disk stored value.
        /// </summary>
        private Dictionary<string, string> _cache;

        private readonly Dictionary<string, KeyWatcher> _watchers;
    }
}
