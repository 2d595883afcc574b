/*
 * Stand-in for the BepInEx mod loader: the plugin attributes, the plugin base class, its
 * configuration file and its log source. Settings live in memory and log lines go to the console.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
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
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; } = new ConfigFile();
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        /// <summary>
        /// acceptableValues is dropped here, so values are never clamped to a range or list as
        /// BepInEx does.
        /// </summary>
        public ConfigDescription(string description, object acceptableValues = null, params object[] tags)
        {
            Description = description;
            Tags = tags ?? [];
        }

        public string Description { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, ConfigDescription description)
        {
            Definition = definition;
            Description = description;
        }

        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>
        /// Unlike BepInEx, which parses with its TOML converters and logs a warning on unreadable
        /// text, this stub uses Convert.ChangeType and throws; enum settings cannot be converted
        /// this way.
        /// </summary>
        public void SetSerializedValue(string value) =>
            BoxedValue = Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigDefinition definition, T value, ConfigDescription description) : base(definition, description)
        {
            this.value = value;
        }

        /// <summary>Raised after Value changes to something different.</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>The plugin's settings, in the order they were bound.</summary>
    public class ConfigFile : IEnumerable<ConfigEntryBase>
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        /// <summary>
        /// Unlike BepInEx, which hands back the existing entry when the section and key are already
        /// bound, each call here adds a new entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue, configDescription);
            entries.Add(entry);
            return entry;
        }

        public IEnumerator<ConfigEntryBase> GetEnumerator() => entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Warning = 4, Info = 16 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
    }
}
