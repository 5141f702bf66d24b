// Stand-in for the BepInEx mod loader: plugin attributes, the plugin base class with its settings
// and log, and the loader's table of plugins, which the host fills. Settings live in memory; no
// configuration file is read or written.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version is dropped here, unlike BepInEx, whose attribute keeps it as a Version
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        // The loader orders plugins by these; the host here starts the dependencies first itself.
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both constructors ignore their arguments, unlike BepInEx, which keeps the dependency's
        /// GUID and its minimum version or flags.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public Configuration.ConfigFile Config { get; } = new Configuration.ConfigFile();
        protected Logging.ManualLogSource Logger { get; }
        protected BaseUnityPlugin() { Logger = new Logging.ManualLogSource(((BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false)[0]).Name); }
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Paths
    {
        /// <summary>
        /// This stub builds the path from the working directory, whereas BepInEx roots it in the
        /// game's folder.
        /// </summary>
        public static string ConfigPath { get; } = Path.Combine(Path.Combine(Environment.CurrentDirectory, "BepInEx"), "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The loaded plugins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        void Log(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + sourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public sealed class ConfigEntry<T>
    {
        public ConfigDefinition Definition { get; }
        public T Value { get; set; }
        internal ConfigEntry(ConfigDefinition definition, T value) { Definition = definition; Value = value; }
    }

    public sealed class ConfigFile
    {
        readonly Dictionary<(string, string), object> entries = new Dictionary<(string, string), object>();
        /// <summary>One entry per section and key: binding it again returns the same entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // The description is ignored here, whereas BepInEx keeps it on the entry.
            if (!entries.TryGetValue((section, key), out var entry)) entries[(section, key)] = entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue);
            return (ConfigEntry<T>)entry;
        }
        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
        {
            entries.TryGetValue((key.Section, key.Key), out var found);
            entry = found as ConfigEntry<T>;
            return entry != null;
        }
    }
}
