/*
 * Stand-in for the mod loader (BepInEx, BepInEx.Configuration, BepInEx.Bootstrap, BepInEx.Logging),
 * which cannot be had here. It holds only what src/ calls: the plugin base class with its config
 * file and logger, the loader's list of loaded plugins, and the UnpatchSelf that the loader's own
 * Harmony build has and Lib.Harmony lacks. The config file is kept for real, in the loader's plain
 * format, read and written by the ini-parser package. Paths.ConfigPath is the setting that says
 * where config files live.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using IniParser;
using IniParser.Model;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>
    /// The setting for the folder of config files; the start and the tests point it where they like.
    /// </summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// The config file is named after the plugin's GUID, and the log after its name.
        /// </summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
            Logger = new ManualLogSource(metadata.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Chainloader
    {
        /// <summary>
        /// Every loaded plugin by GUID, as the loader records it.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), object> entries = new Dictionary<(string, string), object>();
        private readonly FileIniDataParser parser = new FileIniDataParser();
        /// <summary>
        /// Everything the file holds, entries not bound in this run included, so a save keeps them.
        /// </summary>
        private readonly IniData stored;

        /// <summary>
        /// Reads the file if it exists; an entry bound later takes the value stored there.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            parser.Parser.Configuration.CommentString = "#";
            stored = File.Exists(configPath) ? parser.ReadFile(configPath) : new IniData();
            stored.Configuration = parser.Parser.Configuration;
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Binding a key twice gives the same entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.TryGetValue((section, key), out object bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue);
            entries[(section, key)] = entry;
            if (!stored.Sections.ContainsSection(section)) stored.Sections.AddSection(section);
            KeyDataCollection keys = stored[section];
            if (keys.ContainsKey(key))
            {
                try
                {
                    entry.Load((T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(keys[key]));
                }
                catch (Exception exception) when (exception is FormatException || exception is NotSupportedException || exception.InnerException is FormatException)
                {
                    // A value that does not parse leaves the default, as the loader does.
                }
            }
            else keys.AddKey(key, entry.Text);
            keys.GetKeyData(key).Comments = new List<string> { "# " + description };
            return entry;
        }

        internal void Store(string section, string key, string text)
        {
            stored[section][key] = text;
            Save();
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            parser.WriteFile(ConfigFilePath, stored, new UTF8Encoding(false));
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile file;
        private readonly string section, key;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue)
        {
            this.file = file;
            this.section = section;
            this.key = key;
            value = defaultValue;
        }

        /// <summary>
        /// Setting it writes the file, as the loader does by default.
        /// </summary>
        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                file.Store(section, key, Text);
            }
        }

        internal string Text => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        internal void Load(T stored) => value = stored;
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string sourceName) => source = sourceName;

        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level}:{source}] {data}");
    }
}

namespace HarmonyLib
{
    /// <summary>
    /// The loader's Harmony build has UnpatchSelf; with Lib.Harmony it is this extension.
    /// </summary>
    public static class LoaderHarmonyExtensions
    {
        /// <summary>
        /// Removes every patch that this instance's id installed.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
