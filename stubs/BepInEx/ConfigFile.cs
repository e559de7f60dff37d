// Stand-in for BepInEx's configuration file (BepInEx.Configuration): reads and writes a plug-in's .cfg in BepInEx's
// format ("[Section]", "## description", "# Setting type:" comment lines, "Key = value") and binds typed entries to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>A settings file: the entries bound to it, and the values it holds that nobody has bound yet.</summary>
    public class ConfigFile
    {
        internal static readonly ManualLogSource Logger = new ManualLogSource("BepInEx");

        private readonly string _path;
        private readonly BepInPlugin _owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file that no entry is bound to yet ("orphaned"): a later Bind takes
        // its value from here, and Save writes the rest back so that nothing in the file is lost.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        /// <summary>
        /// Reads the file at <paramref name="configPath"/> when it exists; otherwise writes it at once
        /// when <paramref name="saveOnInit"/> is true. The owner is named in the file's header.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            _path = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(_path))
            {
                Read();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        /// <summary>True (the default): every change of an entry's value, and every new entry, writes the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Raised after any bound entry's value changed.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>The bound entries.</summary>
        public ICollection<ConfigEntryBase> Values => _entries.Values;

        /// <summary>The section and key of each bound entry.</summary>
        public ICollection<ConfigDefinition> Keys => _entries.Keys;

        /// <summary>The entry bound under <paramref name="key"/>.</summary>
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        /// <summary>The entry bound under <paramref name="section"/> and <paramref name="key"/>.</summary>
        public ConfigEntryBase this[string section, string key] => _entries[new ConfigDefinition(section, key)];

        /// <summary>Whether an entry is bound under <paramref name="key"/>.</summary>
        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);

        /// <summary>Binds a setting with a plain description; see the other overload.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// The entry of a setting: the one already bound under this section and key, or a new one
        /// holding the file's value for it, or <paramref name="defaultValue"/> when the file has none.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase bound))
            {
                return bound as ConfigEntry<T>
                    ?? throw new ArgumentException($"Setting {definition} is already bound as {bound.SettingType.Name}, not as {typeof(T).Name}");
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(""));
            _entries[definition] = entry;
            if (_orphans.Remove(definition, out string stored))
            {
                entry.Load(stored);
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        /// <summary>Unbinds the entry under <paramref name="key"/>: it is no longer written to the file.</summary>
        public bool Remove(ConfigDefinition key) => _entries.Remove(key);

        /// <summary>Writes every bound entry, with its description, and every unbound value to the file.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
            {
                text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                text.AppendLine($"## Plugin GUID: {_owner.GUID}");
                text.AppendLine();
            }
            IEnumerable<string> sections = _entries.Keys.Concat(_orphans.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.AppendLine($"[{section}]");
                text.AppendLine();
                foreach (ConfigEntryBase entry in _entries.Values.Where(e => e.Definition.Section == section))
                {
                    entry.Write(text);
                    text.AppendLine();
                }
                foreach (KeyValuePair<ConfigDefinition, string> orphan in _orphans.Where(o => o.Key.Section == section))
                {
                    text.AppendLine($"{orphan.Key.Key} = {orphan.Value}");
                    text.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }

        /// <summary>Called by an entry whose value changed: raises SettingChanged, then saves when SaveOnConfigSet is on.</summary>
        internal void OnSettingChanged(ConfigEntryBase entry, SettingChangedEventArgs args)
        {
            SettingChanged?.Invoke(entry, args);
            if (SaveOnConfigSet)
            {
                Save();
            }
        }

        /// <summary>Reads every "Key = value" line of the file, under the section header above it, as an unbound value.</summary>
        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#'))
                {
                    continue;
                }
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals < 0)
                {
                    continue;
                }
                _orphans[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }
    }

    /// <summary>The section and key a setting is stored under.</summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>Names a setting.</summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        /// <summary>The section ("[Section]" in the file).</summary>
        public string Section { get; }

        /// <summary>The key within the section.</summary>
        public string Key { get; }

        /// <summary>Same section and key.</summary>
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;

        /// <inheritdoc/>
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        /// <inheritdoc/>
        public override int GetHashCode() => HashCode.Combine(Section, Key);

        /// <summary>"Section.Key".</summary>
        public override string ToString() => $"{Section}.{Key}";
    }

    /// <summary>What a setting is for, the values it may take, and tags for whoever shows it.</summary>
    public class ConfigDescription
    {
        /// <summary>Describes a setting.</summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        /// <summary>The text written above the setting in the file.</summary>
        public string Description { get; }

        /// <summary>The values the setting may take, or null for any.</summary>
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>Free tags, such as "HostDecides".</summary>
        public object[] Tags { get; }
    }

    /// <summary>A rule for the values a setting may take.</summary>
    public abstract class AcceptableValueBase
    {
        /// <summary>The value itself when allowed, otherwise the allowed value that replaces it.</summary>
        public abstract object Clamp(object value);

        /// <summary>The comment line that tells the allowed values in the file.</summary>
        public abstract string ToDescriptionString();
    }

    /// <summary>A setting may take only the listed values; any other value becomes the first of them.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>Allows <paramref name="acceptableValues"/> only.</summary>
        public AcceptableValueList(params T[] acceptableValues)
        {
            AcceptableValues = acceptableValues;
        }

        /// <summary>The allowed values; the first is the one an outside value becomes.</summary>
        public T[] AcceptableValues { get; }

        /// <inheritdoc/>
        public override object Clamp(object value)
            => value is T typed && AcceptableValues.Contains(typed) ? value : AcceptableValues[0];

        /// <inheritdoc/>
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    /// <summary>Tells which entry changed.</summary>
    public sealed class SettingChangedEventArgs : EventArgs
    {
        /// <summary>Names the changed entry.</summary>
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        /// <summary>The entry whose value changed.</summary>
        public ConfigEntryBase ChangedSetting { get; }
    }
}
