// Plain stand-in for the BepInEx host: plug-in attributes, the plug-in base class with its
// console logger, and a working config file at BepInEx/config/<GUID>.cfg.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both constructors ignore their arguments here; BepInEx stores the GUID, flags and
        /// minimum version, and its chainloader uses them to order plug-ins and to check them.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths { public static string ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config"); }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public class PluginInfo { public BepInPlugin Metadata { get; set; } }
    public static class Chainloader { public static Dictionary<string, PluginInfo> PluginInfos { get; } = new(); }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void LogInfo(object data) => Console.WriteLine($"[Info   : {SourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  : {SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; AcceptableValues = acceptableValues; Tags = tags; }
    }

    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description) { ConfigFile = file; Definition = definition; Description = description; }
        protected object Clamp(object value) => Description.AcceptableValues?.Clamp(value) ?? value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T value, ConfigDescription description) : base(file, definition, description) => this.value = (T)Clamp(value);
        public override object BoxedValue => value;
        public T Value
        {
            get => value;
            set
            {
                T clamped = (T)Clamp(value);
                if (Equals(clamped, this.value)) return;
                this.value = clamped;
                // Raises only SettingChanged here; BepInEx also rewrites the file when
                // SaveOnConfigSet is on, which it is by default.
                ConfigFile.OnSettingChanged(this);
            }
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, string> saved = new();
        private readonly List<ConfigEntryBase> entries = new();
        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(configPath).Select(l => l.Trim()))
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (line.Split('=', 2) is [var key, var value] && !line.StartsWith('#')) saved[new ConfigDefinition(section, key.Trim())] = value.Trim();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

        // The value already saved in the file wins over the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Each call adds a new entry, even for a key that is already bound; BepInEx returns
            // the existing entry for the same definition.
            var definition = new ConfigDefinition(section, key);
            if (saved.Remove(definition, out string text)) defaultValue = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries.Add(entry);
            return entry;
        }

        public bool Remove(ConfigDefinition key) => entries.RemoveAll(e => e.Definition == key) > 0;

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            // Writes only "key = value" lines under section headers; BepInEx also writes each
            // setting's description, type, default value and accepted values as # comment lines.
            File.WriteAllLines(ConfigFilePath, entries.GroupBy(e => e.Definition.Section).SelectMany(g =>
                g.Select(e => $"{e.Definition.Key} = {TypeDescriptor.GetConverter(e.BoxedValue).ConvertToInvariantString(e.BoxedValue)}").Prepend($"[{g.Key}]").Append("")));
        }

        internal void OnSettingChanged(ConfigEntryBase entry) => SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
    }
}
