// Stand-in for BepInEx 5: a .cfg settings file, really read and written (`[Section]`, `## description`, `Key = Value`).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
    /// <summary>Values read from the file that no entry is bound to yet; they are written back as they were.</summary>
    private readonly Dictionary<ConfigDefinition, string> _orphans = new();
    private readonly BepInPlugin _owner;
    private bool _loading;

    public string ConfigFilePath { get; }

    /// <summary>When on, binding a new entry and changing a value write the file at once.</summary>
    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        _owner = ownerMetadata;
        if (File.Exists(ConfigFilePath))
        {
            Reload();
        }
        else if (saveOnInit)
        {
            Save();
        }
    }

    /// <summary>
    /// The entry for section and key; a new one takes the file's stored value when the file has one.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        var definition = new ConfigDefinition(section, key);
        if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
        {
            return (ConfigEntry<T>)existing;
        }
        // Any T binds in this stub. BepInEx throws ArgumentException at Bind for a type that has
        // no TomlTypeConverter.
        var entry = new ConfigEntry<T>(this, definition, defaultValue, new ConfigDescription(description));
        _entries[definition] = entry;
        if (_orphans.TryGetValue(definition, out string stored))
        {
            _orphans.Remove(definition);
            _loading = true;
            try
            {
                entry.SetSerializedValue(stored);
            }
            finally
            {
                _loading = false;
            }
        }
        if (SaveOnConfigSet)
        {
            Save();
        }
        return entry;
    }

    public void Reload()
    {
        // Unlike BepInEx, Reload here does not clear the orphaned values it read earlier, takes no
        // lock and raises no ConfigReloaded event.
        _loading = true;
        try
        {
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
                int equals = line.IndexOf('=');
                if (equals < 0)
                {
                    continue;
                }
                var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                string value = line.Substring(equals + 1).Trim();
                if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                {
                    entry.SetSerializedValue(value);
                }
                else
                {
                    _orphans[definition] = value;
                }
            }
        }
        finally
        {
            _loading = false;
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        var text = new StringBuilder();
        if (_owner != null)
        {
            text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
            text.AppendLine($"## Plugin GUID: {_owner.GUID}");
            text.AppendLine();
        }
        var sections = _entries.Keys.Select(d => d.Section).Concat(_orphans.Keys.Select(d => d.Section))
            .Distinct().OrderBy(s => s, StringComparer.Ordinal);
        foreach (string section in sections)
        {
            text.AppendLine($"[{section}]");
            foreach (ConfigEntryBase entry in _entries.Values.Where(e => e.Definition.Section == section))
            {
                text.AppendLine();
                if (entry.Description.Description.Length > 0)
                {
                    text.AppendLine("## " + entry.Description.Description.Replace("\n", "\n## "));
                }
                text.AppendLine("# Setting type: " + entry.SettingType.Name);
                text.AppendLine("# Default value: " + ConfigEntryBase.Serialize(entry.DefaultValue));
                if (entry.SettingType.IsEnum)
                {
                    // For a [Flags] enum, BepInEx also writes a line saying that several values
                    // can be joined with commas; this stub leaves that line out.
                    text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                }
                text.AppendLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}");
            }
            foreach (var orphan in _orphans.Where(o => o.Key.Section == section))
            {
                text.AppendLine();
                text.AppendLine($"{orphan.Key.Key} = {orphan.Value}");
            }
            text.AppendLine();
        }
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    internal void OnSettingChanged()
    {
        if (SaveOnConfigSet && !_loading)
        {
            Save();
        }
    }
}
