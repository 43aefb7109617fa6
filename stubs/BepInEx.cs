// Stand-in for BepInEx, the game's plug-in loader, which can't be had here: the plug-in base class,
// its attribute, the config file and the log. GameSession does the chainloader's part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID;
        public readonly string Name;

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public readonly Configuration.ConfigFile Config;
        protected readonly Logging.ManualLogSource Logger;

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new Logging.ManualLogSource(info.Name);
            Config = new Configuration.ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Takes each value the user wrote in the file (<c>Key = value</c> under <c>[Section]</c>), else the default.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> written = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>(StringComparer.OrdinalIgnoreCase);

        public ConfigFile(string path)
        {
            // The file is only read, and only if it exists; BepInEx also writes the config file,
            // adding each bound entry with its default and description.
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) written[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(defaultValue, configDescription.AcceptableValues);
            // Binding a key twice makes a fresh entry here and replaces the first in the lookup;
            // BepInEx returns the entry already bound.
            if (written.TryGetValue(section + "." + key, out string value)) entry.SetSerializedValue(value);
            entries[section + "." + key] = entry;
            return entry;
        }

        /// <summary>The entry bound as <c>Section.Key</c>, as a config manager finds it.</summary>
        public ConfigEntryBase this[string sectionDotKey] => entries[sectionDotKey];
    }

    public abstract class ConfigEntryBase
    {
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly AcceptableValueBase acceptable;
        private T value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(T defaultValue, AcceptableValueBase acceptable)
        {
            this.acceptable = acceptable;
            value = Clamp(defaultValue);
        }

        private T Clamp(T v) => acceptable != null ? (T)acceptable.Clamp(v) : v;

        public T Value
        {
            get => value;
            set
            {
                T v = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(v, this.value)) return;
                this.value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override void SetSerializedValue(string value)
        {
            // Text that doesn't convert throws here; BepInEx logs a warning and keeps the current
            // value.
            Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public class ConfigDescription
    {
        public readonly string Description;
        public readonly AcceptableValueBase AcceptableValues;

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes <c>[Level: Source] message</c> to standard output.</summary>
    public class ManualLogSource
    {
        public readonly string SourceName;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        private void Log(string level, object data) => Console.WriteLine($"[{level}: {SourceName}] {data}");

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
    }
}
