// Stand-in for the BepInEx mod loader, which is not rebuilt here. It holds only what the plug-in
// uses: the plug-in attributes, BaseUnityPlugin with its Config file and console Logger, and the
// loader's Paths, which the host sets to the game folder before it creates a plug-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
        public string ProcessName { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; private set; }
        public DependencyFlags Flags { get; private set; }
    }

    /// <summary>The loader's folders, all below the game root the host gives.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; set; }
        public static string ConfigPath { get { return Path.Combine(Path.Combine(GameRootPath, "BepInEx"), "config"); } }
        public static string PluginPath { get { return Path.Combine(Path.Combine(GameRootPath, "BepInEx"), "plugins"); } }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; private set; }
        protected ManualLogSource Logger { get; private set; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A .cfg file of "[Section]" headers and "Key = value" lines. Bind reads a key's value when the
    /// file holds it, and the file is written again whenever a value is set or a key is added.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _loaded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal)) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _loaded[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, description, defaultValue);
            string text;
            // Binding the same section and key twice adds a second entry here, so both are saved;
            // real BepInEx returns the existing entry.
            if (_loaded.TryGetValue(section + "\n" + key, out text))
            {
                try { entry.SetSilently((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (FormatException) { }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, so keys in the file that no Bind asks for are dropped on
        /// the next save; real BepInEx keeps them and also writes each setting's type and default
        /// value.
        /// </summary>
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            StringBuilder sb = new StringBuilder();
            string section = null;
            foreach (ConfigEntryBase entry in _entries)
            {
                if (entry.Section != section) { section = entry.Section; sb.AppendLine().AppendLine("[" + section + "]"); }
                sb.AppendLine("## " + entry.Description);
                sb.AppendLine(entry.Key + " = " + entry.ValueText);
            }
            File.WriteAllText(_path, sb.ToString().TrimStart(), new UTF8Encoding(false));
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal string Description;
        internal abstract string ValueText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, string description, T value)
        {
            _file = file; Section = section; Key = key; Description = description; _value = value;
        }

        public T Value
        {
            get { return _value; }
            // Every set saves the file, even when the value is unchanged; real BepInEx skips
            // unchanged values and saves only when SaveOnConfigSet is true.
            set { _value = value; _file.Save(); }
        }

        internal void SetSilently(T value) { _value = value; }
        internal override string ValueText { get { string text = Convert.ToString(_value, CultureInfo.InvariantCulture); return _value is bool ? text.ToLowerInvariant() : text; } }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; private set; }
        /// <summary>
        /// Writes straight to the console; real BepInEx hands log events to its listeners.
        /// </summary>
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + SourceName + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning:" + SourceName + "] " + data); }
    }
}
