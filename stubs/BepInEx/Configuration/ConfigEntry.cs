// Stand-in for BepInEx 5's ConfigEntry<T>: one setting's current value.
using System;
using System.Globalization;

namespace BepInEx.Configuration;

public abstract class ConfigEntryBase
{
    internal ConfigEntryBase(string section, string key, string description)
    {
        Section = section;
        Key = key;
        Description = description;
    }

    internal string Section { get; }
    internal string Key { get; }
    internal string Description { get; }
    internal abstract string Text { get; set; }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    internal ConfigEntry(string section, string key, string description, T value) : base(section, key, description)
    {
        Value = value;
    }

    /// <summary>
    /// Setting Value just stores it; BepInEx 5 also raises SettingChanged and saves the file.
    /// </summary>
    public T Value { get; set; }

    internal override string Text
    {
        get { return Convert.ToString(Value, CultureInfo.InvariantCulture); }
        set { Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture); }
    }
}
