// Stand-in for BepInEx 5's settings file (BepInEx.Configuration), which no registry serves: Bind
// reads the value the user wrote under the section, else the default, and writes every bound
// setting back with its description.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration;

public class ConfigEntry<T> {
    public ConfigEntry(T value) {
        Value = value;
    }

    /// <summary>
    /// Setting Value here only stores it, whereas BepInEx's ConfigEntry also raises SettingChanged
    /// and, by default, saves the file again.
    /// </summary>
    public T Value { get; set; }
}

public class ConfigFile {
    private readonly string path;
    private readonly Dictionary<string, string> written = new Dictionary<string, string>();
    private readonly List<(string Section, string Key, string Description, Func<object?> Value)> bound = new();

    public ConfigFile(string configPath) {
        path = configPath;
        if (!File.Exists(configPath)) return;
        string section = "";
        foreach (string line in File.ReadAllLines(configPath).Select(l => l.Trim())) {
            int equals = line.IndexOf('=');
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
            else if (!line.StartsWith('#') && equals > 0) written[section + "." + line[..equals].Trim()] = line[(equals + 1)..].Trim();
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
        ConfigEntry<T> entry = new ConfigEntry<T>(defaultValue);
        if (written.TryGetValue(section + "." + key, out string? text)) {
            try {
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            } catch (FormatException) { }
        }
        bound.Add((section, key, description, () => entry.Value));
        Save();
        return entry;
    }

    private void Save() {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllLines(path, bound.GroupBy(b => b.Section).SelectMany(section =>
            new[] { $"[{section.Key}]", "" }.Concat(section.SelectMany(b =>
                new[] { "## " + b.Description, $"{b.Key} = {Convert.ToString(b.Value(), CultureInfo.InvariantCulture)}", "" }))));
    }
}
