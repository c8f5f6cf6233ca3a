// Stand-in for the mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging, BepInEx.Bootstrap):
// the plug-in base class with its config file and logger, the plug-in attributes, and the list of
// loaded plug-ins. Settings live in memory; log lines go to the console and are kept.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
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

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        }

        public ConfigFile Config { get; } = new();
        protected ManualLogSource Logger { get; }
    }

    public class PluginInfo { }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; init; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        public readonly List<ConfigEntryBase> Entries = new();   // stand-in: what was bound

        /// <summary>
        /// Unlike BepInEx, which reads any value already saved in the config file and returns the
        /// existing entry when the same section and key are bound again, this stub always starts
        /// from defaultValue, adds a new entry on every call and drops the description.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var e = new ConfigEntry<T> { Definition = new ConfigDefinition(section, key), Value = defaultValue };
            Entries.Add(e);
            return e;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;
        public readonly List<string> Lines = new();   // stand-in: every line written

        public ManualLogSource(string sourceName) { _source = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            var line = $"[{level,-7}:{_source}] {data}";
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}
