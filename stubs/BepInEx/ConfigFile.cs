// Stand-in for BepInEx.Configuration.ConfigFile (the BepInEx mod loader is not on these machines):
// live entries kept in a plain .cfg file ([Section], "# comment" lines, "Key = value").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly object ioLock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file for keys nobody has bound yet; kept and written back.
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;
        private bool reloading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ICollection<ConfigDefinition> Keys
        {
            get { lock (ioLock) { return entries.Keys.ToList(); } }
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (ioLock) { return entries[key]; } }
        }

        public bool ContainsKey(ConfigDefinition key)
        {
            lock (ioLock) { return entries.ContainsKey(key); }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        // Binding the same key again returns the entry already bound. A value read from the file wins
        // over the default.
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ConfigText.CanConvert(typeof(T)))
            {
                throw new ArgumentException("Config values of type " + typeof(T).Name + " are not supported");
            }
            ConfigEntry<T> entry;
            bool fromFile;
            lock (ioLock)
            {
                if (entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                {
                    return (ConfigEntry<T>)existing;
                }
                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries[configDefinition] = entry;
                fromFile = orphans.TryGetValue(configDefinition, out string text);
                if (fromFile)
                {
                    orphans.Remove(configDefinition);
                    // The file's value is applied without change events, and the save below is
                    // skipped for it. BepInEx applies it through SetSerializedValue, which raises
                    // SettingChanged when it differs from the default, and it saves after every
                    // new bind.
                    entry.StandInSetFromFile(text);
                }
            }
            if (!fromFile && SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        /// <summary>
        /// No ConfigReloaded event is raised after reading, unlike BepInEx's Reload.
        /// </summary>
        public void Reload()
        {
            var found = new List<KeyValuePair<ConfigEntryBase, string>>();
            lock (ioLock)
            {
                orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0)
                    {
                        continue;
                    }
                    var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        found.Add(new KeyValuePair<ConfigEntryBase, string>(entry, value));
                    }
                    else
                    {
                        orphans[definition] = value;
                    }
                }
            }
            // Values are applied outside the lock (their handlers may read the file), without saving.
            reloading = true;
            try
            {
                foreach (KeyValuePair<ConfigEntryBase, string> pair in found)
                {
                    pair.Key.SetSerializedValue(pair.Value);
                }
            }
            finally
            {
                reloading = false;
            }
        }

        public void Save()
        {
            lock (ioLock)
            {
                var text = new StringBuilder();
                if (owner != null)
                {
                    text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                    text.AppendLine("## Plugin GUID: " + owner.GUID);
                    text.AppendLine();
                }
                IEnumerable<string> sections = entries.Keys.Select(d => d.Section).Concat(orphans.Keys.Select(d => d.Section))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    text.AppendLine("[" + section + "]");
                    text.AppendLine();
                    foreach (ConfigEntryBase entry in entries.Values.Where(e => e.Definition.Section == section))
                    {
                        // Each description line is written after "# ", an empty description too.
                        // BepInEx writes the description after "## " and leaves out an empty one.
                        foreach (string line in entry.Description.Description.Split('\n'))
                        {
                            text.AppendLine("# " + line.TrimEnd('\r'));
                        }
                        text.AppendLine("# Setting type: " + entry.SettingType.Name);
                        text.AppendLine("# Default value: " + ConfigText.Write(entry.DefaultValue, entry.SettingType));
                        if (entry.Description.AcceptableValues != null)
                        {
                            text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                        }
                        else if (entry.SettingType.IsEnum)
                        {
                            text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                        }
                        text.AppendLine(entry.Definition.Key + " = " + (entry.StandInLocalText ?? entry.GetSerializedValue()));
                        text.AppendLine();
                    }
                    foreach (KeyValuePair<ConfigDefinition, string> orphan in orphans.Where(o => o.Key.Section == section))
                    {
                        text.AppendLine(orphan.Key.Key + " = " + orphan.Value);
                        text.AppendLine();
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        // Called by an entry whose value changed: the entry's event, the file's event, then the save.
        internal void StandInOnSettingChanged(object sender, ConfigEntryBase entry)
        {
            // Handlers run before the save, and an exception from one stops the handlers after it
            // and the save. BepInEx saves first and logs each handler's exception instead of
            // passing it on.
            entry.RaiseEntryChanged(sender);
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !reloading)
            {
                Save();
            }
        }
    }
}
