// Stand-in for the BepInEx plug-in loader, which no registry serves: the plug-in attribute and base class with
// its cfg-file settings and log, and the loader's start that creates each plug-in.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    public static class Paths
    {
        /// <summary>
        /// The folder of the plug-ins' cfg files, each named after its plug-in's GUID.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Creates every plug-in class of the assembly on one object kept across worlds, as the loader does when
        /// the game starts; each plug-in's Awake runs as it is added.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return assembly.GetTypes()
                .Where(type => type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.IsDefined(typeof(BepInPlugin)))
                .Select(type => (BaseUnityPlugin)manager.AddComponent(type)).ToList();
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Reads the cfg file's "[Section]" headers and "Key = Value" lines; '#' starts a comment line.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> values = new();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and var equals)
                    values[$"{section}.{line[..equals].TrimEnd()}"] = line[(equals + 1)..].TrimStart();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            new(values.TryGetValue($"{section}.{key}", out var text)
                ? (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text)
                : defaultValue);
    }

    public sealed class ConfigEntry<T>(T value)
    {
        public T Value { get; set; } = value;
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogWarning(object data) => Console.Error.WriteLine($"[Warning:{sourceName}] {data}");
    }
}
