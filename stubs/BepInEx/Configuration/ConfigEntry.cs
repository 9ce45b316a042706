// Stand-in for BepInEx 5: one bound setting of a config file, with its typed value and its text form in the file.
using System;
using System.Globalization;
using BepInEx.Logging;

namespace BepInEx.Configuration;

public abstract class ConfigEntryBase
{
    private static readonly ManualLogSource Log = new("BepInEx");

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue,
        ConfigDescription description)
    {
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = description ?? new ConfigDescription("");
    }

    /// <summary>The value as the file stores it: invariant culture, booleans in lower case.</summary>
    public string GetSerializedValue() => Serialize(BoxedValue);

    /// <summary>Reads the value from its text; text that does not parse leaves the value as it is.</summary>
    public void SetSerializedValue(string value)
    {
        if (TryParse(value, SettingType, out object parsed))
        {
            BoxedValue = parsed;
        }
        else
        {
            Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored: '{value}' is not a {SettingType.Name}.");
        }
    }

    internal static string Serialize(object value) => value switch
    {
        null => "",
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    internal static bool TryParse(string text, Type type, out object value)
    {
        value = null;
        text = text.Trim();
        try
        {
            if (type == typeof(string))
            {
                // Strings are taken exactly as written here, and Serialize writes them back
                // unchanged. BepInEx escapes backslashes, quotes and line breaks when it saves,
                // and unescapes them when it reads.
                value = text;
            }
            else if (type.IsEnum)
            {
                value = Enum.Parse(type, text, true);
            }
            else if (type == typeof(bool))
            {
                value = bool.Parse(text);
            }
            else if (type == typeof(float))
            {
                value = float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            else
            {
                // Every other type goes through Convert.ChangeType here. BepInEx converts only
                // types that have a registered TomlTypeConverter.
                value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            return true;
        }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
        {
            return false;
        }
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(configFile, definition, typeof(T), defaultValue, description)
    {
        _value = defaultValue;
    }

    /// <summary>Setting a different value saves the file when its SaveOnConfigSet is on.</summary>
    public T Value
    {
        get => _value;
        set
        {
            if (Equals(_value, value))
            {
                return;
            }
            _value = value;
            // No SettingChanged event is raised here, unlike BepInEx, where both the entry and its
            // file fire one.
            ConfigFile.OnSettingChanged();
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }
}
