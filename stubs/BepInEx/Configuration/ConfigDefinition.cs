// Stand-in for BepInEx 5: the section and key that name a setting, and the description of a setting.
using System;

namespace BepInEx.Configuration;

public class ConfigDefinition : IEquatable<ConfigDefinition>
{
    public string Section { get; }
    public string Key { get; }

    public ConfigDefinition(string section, string key)
    {
        Section = section;
        Key = key;
    }

    public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;

    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

    public override int GetHashCode() => (Section, Key).GetHashCode();

    public override string ToString() => Section + "." + Key;
}

public class ConfigDescription
{
    public string Description { get; }

    public ConfigDescription(string description)
    {
        Description = description ?? "";
    }
}
