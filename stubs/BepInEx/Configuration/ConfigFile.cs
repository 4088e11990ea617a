// Stand-in for BepInEx.Configuration.ConfigFile (BepInEx mod loader): a .cfg file of [Section] key = value lines with ## descriptions; Bind, Save, Reload, orphaned entries, SettingChanged.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A configuration file. Entries are bound by plugins; lines read from disk that no one has bound yet are kept as
    /// orphaned entries (and written back on save) until someone binds them.
    /// </summary>
    public partial class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        readonly BepInPlugin _ownerMetadata;
        readonly object _ioLock = new object();
        bool _disableSaving;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            _ownerMetadata = ownerMetadata;
            if (configPath == null)
                throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>Values read from the file that no entry is bound to yet.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }

        /// <summary>When true (the default) the file is saved after every Bind and every changed value.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler ConfigReloaded;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        // ---- dictionary view -----------------------------------------------------------

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get
            {
                lock (_ioLock)
                    return Entries[key];
            }
        }

        ConfigEntryBase IDictionary<ConfigDefinition, ConfigEntryBase>.this[ConfigDefinition key]
        {
            get => this[key];
            set => throw new InvalidOperationException("Directly setting a config entry is not supported");
        }

        public int Count
        {
            get
            {
                lock (_ioLock)
                    return Entries.Count;
            }
        }

        public bool IsReadOnly => false;

        public ICollection<ConfigDefinition> Keys
        {
            get
            {
                lock (_ioLock)
                    return Entries.Keys.ToArray();
            }
        }

        public ICollection<ConfigEntryBase> Values
        {
            get
            {
                lock (_ioLock)
                    return Entries.Values.ToArray();
            }
        }

        public bool ContainsKey(ConfigDefinition key)
        {
            lock (_ioLock)
                return Entries.ContainsKey(key);
        }

        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item)
        {
            lock (_ioLock)
                return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)Entries).Contains(item);
        }

        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value)
        {
            lock (_ioLock)
                return Entries.TryGetValue(key, out value);
        }

        public void Add(ConfigDefinition key, ConfigEntryBase value)
            => throw new InvalidOperationException("Directly adding a config entry is not supported");

        public void Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Add(item.Key, item.Value);

        public bool Remove(ConfigDefinition key)
        {
            lock (_ioLock)
                return Entries.Remove(key);
        }

        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item)
        {
            lock (_ioLock)
                return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)Entries).Remove(item);
        }

        public void Clear()
        {
            lock (_ioLock)
                Entries.Clear();
        }

        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex)
        {
            lock (_ioLock)
                ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)Entries).CopyTo(array, arrayIndex);
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            KeyValuePair<ConfigDefinition, ConfigEntryBase>[] snapshot;
            // The loop runs over a copy taken under the lock, so binding or removing entries
            // during it neither changes what is seen nor throws. BepInEx returns the live
            // dictionary's enumerator without taking the lock.
            lock (_ioLock)
                snapshot = Entries.ToArray();
            return ((IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)snapshot).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // ---- binding -------------------------------------------------------------------

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            lock (_ioLock)
            {
                if (Entries.TryGetValue(configDefinition, out ConfigEntryBase found) && found is ConfigEntry<T> typed)
                {
                    entry = typed;
                    return true;
                }
                entry = null;
                return false;
            }
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
            => TryGetEntry(new ConfigDefinition(section, key), out entry);

        /// <summary>
        /// Creates (or returns the existing) entry. A value for it already read from the file is applied; the file is
        /// saved afterwards when <see cref="SaveOnConfigSet"/> is on.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (configDefinition == null)
                throw new ArgumentNullException(nameof(configDefinition));
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException(
                    "Type " + typeof(T) + " is not supported by the config system. Supported types: " +
                    string.Join(", ", TomlTypeConverter.GetSupportedTypes().Select(x => x.Name).ToArray()));

            ConfigEntry<T> entry;
            lock (_ioLock)
            {
                if (Entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                    return (ConfigEntry<T>)existing;

                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;

                if (OrphanedEntries.TryGetValue(configDefinition, out string homeless))
                {
                    _disableSaving = true;
                    try
                    {
                        entry.SetSerializedValue(homeless);
                    }
                    finally
                    {
                        _disableSaving = false;
                    }
                    OrphanedEntries.Remove(configDefinition);
                }
            }
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description, null));

        // ---- file ----------------------------------------------------------------------

        /// <summary>Reads the file again: bound entries take the values found, other lines become orphaned entries.</summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                string currentSection = string.Empty;
                _disableSaving = true;
                try
                {
                    foreach (string rawLine in File.ReadAllLines(ConfigFilePath, Encoding.UTF8))
                    {
                        string line = rawLine.Trim();
                        if (line.StartsWith("#"))
                            continue;
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            currentSection = line.Substring(1, line.Length - 2);
                            continue;
                        }
                        string[] split = line.Split(new[] { '=' }, 2);
                        if (split.Length != 2)
                            continue;
                        string currentKey = split[0].Trim();
                        string currentValue = split[1].Trim();
                        ConfigDefinition definition;
                        try
                        {
                            definition = new ConfigDefinition(currentSection, currentKey);
                        }
                        catch (ArgumentException)
                        {
                            continue;
                        }
                        if (Entries.TryGetValue(definition, out ConfigEntryBase entry))
                            entry.SetSerializedValue(currentValue);
                        else
                            OrphanedEntries[definition] = currentValue;
                    }
                }
                finally
                {
                    _disableSaving = false;
                }
            }
            OnConfigReloaded();
        }

        /// <summary>Writes every entry (with its description, type and default) and every orphaned value to the file.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                string directoryName = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directoryName))
                    Directory.CreateDirectory(directoryName);

                using var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false));
                if (_ownerMetadata != null)
                {
                    writer.WriteLine("## Settings file was created by plugin " + _ownerMetadata.Name + " v" + _ownerMetadata.Version);
                    writer.WriteLine("## Plugin GUID: " + _ownerMetadata.GUID);
                    writer.WriteLine();
                }

                var allConfigEntries = Entries
                    .Select(x => (key: x.Key, entry: x.Value, value: x.Value.GetSerializedValue()))
                    .Concat(OrphanedEntries.Select(x => (key: x.Key, entry: (ConfigEntryBase)null, value: x.Value)));

                // Sections are sorted by ordinal comparison here, so an uppercase name comes
                // before a lowercase one ("Z" before "a"). BepInEx sorts them with the default
                // string comparer, which is culture-aware and puts "a" before "Z".
                foreach (var sectionKv in allConfigEntries.GroupBy(x => x.key.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine("[" + sectionKv.Key + "]");
                    foreach (var configEntry in sectionKv)
                    {
                        writer.WriteLine();
                        configEntry.entry?.WriteDescription(writer);
                        writer.WriteLine(configEntry.key.Key + " = " + configEntry.value);
                    }
                    writer.WriteLine();
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntryBase)
        {
            if (changedEntryBase == null)
                throw new ArgumentNullException(nameof(changedEntryBase));
            if (SaveOnConfigSet && !_disableSaving)
                Save();

            EventHandler<SettingChangedEventArgs> handlers = SettingChanged;
            if (handlers == null)
                return;
            var args = new SettingChangedEventArgs(changedEntryBase);
            foreach (EventHandler<SettingChangedEventArgs> callback in handlers.GetInvocationList())
            {
                try
                {
                    callback(sender, args);
                }
                catch (Exception e)
                {
                    Logger.Log(LogLevel.Error, e);
                }
            }
        }

        void OnConfigReloaded()
        {
            EventHandler handlers = ConfigReloaded;
            if (handlers == null)
                return;
            foreach (EventHandler callback in handlers.GetInvocationList())
            {
                try
                {
                    callback(this, EventArgs.Empty);
                }
                catch (Exception e)
                {
                    Logger.Log(LogLevel.Error, e);
                }
            }
        }
    }

    public sealed partial class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }
}
