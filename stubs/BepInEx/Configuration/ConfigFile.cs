// Stand-in for BepInEx 5's ConfigFile: settings bound by section and key, kept in a .cfg file.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
    readonly string path;
    readonly Dictionary<string, string> stored = new Dictionary<string, string>();
    readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

    public ConfigFile(string configPath)
    {
        path = configPath;
        if (!File.Exists(path)) return;
        string section = "";
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
            else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
            {
                int split = line.IndexOf('=');
                stored[section + "\n" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }
        }
    }

    /// <summary>
    /// A repeated Bind adds another entry here; BepInEx 5 returns the existing one.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        var entry = new ConfigEntry<T>(section, key, description, defaultValue);
        if (stored.TryGetValue(section + "\n" + key, out string text)) entry.Text = text;
        entries.Add(entry);
        Save();
        return entry;
    }

    /// <summary>
    /// Read but unbound values are dropped on save; BepInEx 5 writes them back.
    /// </summary>
    public void Save()
    {
        var text = new StringBuilder();
        string section = null;
        foreach (ConfigEntryBase entry in entries)
        {
            if (entry.Section != section) text.Append("[").Append(section = entry.Section).AppendLine("]").AppendLine();
            text.Append("## ").AppendLine(entry.Description);
            text.Append(entry.Key).Append(" = ").AppendLine(entry.Text).AppendLine();
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text.ToString());
    }
}
