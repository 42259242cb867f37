// Stand-in for BepInEx, the plug-in loader: not BepInEx's code, only what the mod and the host's part call.
// A plug-in's config is the file BepInEx/config/<GUID>.cfg under the folder the host runs from: Bind reads a key from it
// when it is there, else takes the default, and writes the file again with every bound entry.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency(string DependencyGUID) : Attribute { }

    public static class Paths
    {
        public static readonly string BepInExRootPath = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        public static readonly string ConfigPath = Path.Combine(BepInExRootPath, "config");
        public static readonly string PluginPath = Path.Combine(BepInExRootPath, "plugins");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() => Config = new ConfigFile(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"));

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> m_fileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(configPath).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('=')) m_fileValues[(section, line.Split('=')[0].Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }
        public IEnumerable<ConfigEntryBase> Values => m_entries;

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, which Save then writes
        /// twice; BepInEx returns the entry already bound instead.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (m_fileValues.TryGetValue((section, key), out string text)) entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            m_entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, m_entries.GroupBy(e => e.Section).SelectMany(section => new[] { $"[{section.Key}]", "" }
                .Concat(section.SelectMany(e => new[] { "## " + e.Description, $"# Default value: {ConfigEntryBase.ToText(e.DefaultValue)}", $"{e.Key} = {ConfigEntryBase.ToText(e.BoxedValue)}", "" }))));
        }
    }

    public abstract class ConfigEntryBase(string section, string key, object defaultValue, string description)
    {
        public string Section { get; } = section;
        public string Key { get; } = key;
        public object DefaultValue { get; } = defaultValue;
        public string Description { get; } = description;
        public abstract object BoxedValue { get; set; }

        internal static string ToText(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T>(string section, string key, T defaultValue, string description) : ConfigEntryBase(section, key, defaultValue, description)
    {
        /// <summary>
        /// Setting Value here only stores it, with no SettingChanged event and no save; BepInEx
        /// raises the event and, by default, rewrites the file.
        /// </summary>
        public T Value { get; set; } = defaultValue;
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
}
