// Stand-in for BepInEx, the plug-in loader: the plug-in attributes, BaseUnityPlugin with its
// Config (BepInEx/config/<GUID>.cfg under the working folder) and Logger (to the console).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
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
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName)
        {
            this.ProcessName = ProcessName;
        }

        public string ProcessName { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A class without BepInPlugin gets a NullReferenceException on the next line in this
            // stub, while BepInEx throws an InvalidOperationException.
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            // The path is relative to the working folder, not to BepInEx's Paths.ConfigPath under
            // the game.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string Section, string Key), string> values = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Trim()) : Array.Empty<string>())
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Text that fails to parse throws here, while BepInEx logs a warning and keeps the
            // default.
            T value = values.TryGetValue((section, key), out string text) ? (T)Parse(text, typeof(T)) : defaultValue;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, description, value);
            // Binding the same key twice makes a new entry that replaces the first, while BepInEx
            // returns the entry that is already bound.
            entries[(section, key)] = entry;
            Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue((section, key), out ConfigEntryBase bound) ? bound as ConfigEntry<T> : null;
            return entry != null;
        }

        // Every bound setting with its description, and the file's other settings as they were.
        internal void Save()
        {
            foreach (var entry in entries)
            {
                values[entry.Key] = Format(entry.Value.BoxedValue);
            }
            StringBuilder text = new StringBuilder();
            foreach (var section in values.GroupBy(v => v.Key.Section))
            {
                text.Append($"[{section.Key}]\n\n");
                foreach (var setting in section)
                {
                    if (entries.TryGetValue(setting.Key, out ConfigEntryBase entry))
                    {
                        text.Append($"## {entry.Description}\n");
                    }
                    text.Append($"{setting.Key.Key} = {setting.Value}\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }

        private static string Format(object value)
        {
            switch (value)
            {
                case bool b:
                    return b ? "true" : "false";
                case Vector3 v:
                    return FormattableString.Invariant($"{{\"x\":{v.x:0.0######},\"y\":{v.y:0.0######},\"z\":{v.z:0.0######}}}");
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        private static object Parse(string text, Type type)
        {
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(Vector3))
            {
                JsonElement json = JsonDocument.Parse(text).RootElement;
                return new Vector3(json.GetProperty("x").GetSingle(), json.GetProperty("y").GetSingle(), json.GetProperty("z").GetSingle());
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Description { get; protected set; }
        public abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string description, T value)
        {
            this.file = file;
            this.value = value;
            Description = description;
        }

        public T Value
        {
            get => value;
            set
            {
                // This saves on every set, even when the value is the same, and raises no
                // SettingChanged event; BepInEx does nothing for an unchanged value.
                this.value = value;
                file.Save();
            }
        }

        public override object BoxedValue => value;
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName,10}] {data}");
    }
}
