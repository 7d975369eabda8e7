// Stand-in for BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging): the plugin's base
// class with its logger and its .cfg file of settings, and the plugin attributes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = "BepInEx/config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Engine.Print("[Info: " + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string section, key, description;
        internal object defaultValue;
        internal abstract object Boxed { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value only changes the field here: no SettingChanged event fires and nothing is
        /// saved, whereas BepInEx raises the event and rewrites the file.
        /// </summary>
        public T Value { get; set; }
        internal override object Boxed => Value;
    }

    // The settings file: a value the file holds is used, one it lacks or that does not parse
    // gives the default. The file is written again with every bound setting.
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var at = line.IndexOf('=');
                    stored[(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { section = section, key = key, description = description, defaultValue = defaultValue, Value = defaultValue };
            if (stored.TryGetValue((section, key), out var text) && TryParse(text, out T value))
                entry.Value = value;
            // Binding the same section and key twice adds a second entry, and the key is then
            // written twice; BepInEx returns the entry already bound.
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only int, float and bool are read back in this stub, so a string or enum setting always
        /// gets its default; BepInEx converts those too.
        /// </summary>
        private static bool TryParse<T>(string text, out T value)
        {
            object parsed = null;
            if (typeof(T) == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) parsed = i;
            else if (typeof(T) == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) parsed = f;
            else if (typeof(T) == typeof(bool) && bool.TryParse(text, out var b)) parsed = b;
            value = parsed is T t ? t : default;
            return parsed != null;
        }

        private static string Format(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            using var writer = new StreamWriter(ConfigFilePath);
            foreach (var group in entries.GroupBy(e => e.section))
            {
                writer.WriteLine("[" + group.Key + "]");
                writer.WriteLine();
                foreach (var entry in group)
                {
                    writer.WriteLine("## " + entry.description);
                    writer.WriteLine("# Setting type: " + entry.defaultValue.GetType().Name);
                    writer.WriteLine("# Default value: " + Format(entry.defaultValue));
                    writer.WriteLine(entry.key + " = " + Format(entry.Boxed));
                    writer.WriteLine();
                }
            }
        }
    }
}
