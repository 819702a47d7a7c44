// A stand-in for BepInEx: plugin attributes, the plugin base class with its log and config, and
// a loader that loads plugin assemblies and starts each plugin on a game object of its own.
using System;
using System.Collections.Generic;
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
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public Version MinimumVersion { get; }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID;
            MinimumVersion = new Version(MinimumDependencyVersion);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }

    public static class Paths
    {
        /// <summary>The folder of the plugins' .cfg files, which the host sets.</summary>
        public static string ConfigPath = "";
    }

    public static class PluginLoader
    {
        /// <summary>The running plugins by GUID.</summary>
        public static readonly Dictionary<string, BaseUnityPlugin> Plugins = new();
        private static readonly ManualLogSource Log = new("BepInEx");

        /// <summary>
        /// Loads the assemblies and starts their plugins, each after the plugins it depends on; a
        /// plugin whose dependency is missing, or older than it asks for, is refused.
        /// </summary>
        public static void Load(params string[] assemblyPaths)
        {
            var waiting = assemblyPaths.Select(Open)
                .SelectMany(assembly => assembly.GetTypes())
                .Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract && type.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            while (waiting.Count > 0)
            {
                // A plugin waits while a plugin it depends on is still to be loaded.
                var type = waiting.FirstOrDefault(candidate => candidate.GetCustomAttributes<BepInDependency>()
                    .All(dependency => !waiting.Any(other => Info(other).GUID == dependency.DependencyGUID))) ?? waiting[0];
                waiting.Remove(type);
                var info = Info(type);
                var missing = type.GetCustomAttributes<BepInDependency>().FirstOrDefault(dependency =>
                    !Plugins.TryGetValue(dependency.DependencyGUID, out var loaded) || !loaded || Info(loaded.GetType()).Version < dependency.MinimumVersion);
                if (missing != null)
                {
                    Log.LogError($"{info.Name} {info.Version} needs {missing.DependencyGUID} {missing.MinimumVersion} or newer, and is not loaded.");
                    continue;
                }
                Log.LogInfo($"Loading {info.Name} {info.Version}");
                Plugins[info.GUID] = (BaseUnityPlugin)new GameObject(info.GUID).AddComponent(type);
            }
        }

        private static BepInPlugin Info(Type type) => type.GetCustomAttribute<BepInPlugin>();

        /// <summary>An assembly already loaded under the same name is used as it is.</summary>
        private static Assembly Open(string path) =>
            AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == Path.GetFileNameWithoutExtension(path))
            ?? Assembly.LoadFrom(path);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// A plugin's settings, kept in a .cfg file of [Section] headers and "Key = Value" lines, with
    /// each setting's description as a "##" comment above it.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;

        public ConfigFile(string path) => this.path = path;

        /// <summary>Reads the value already in the file, or writes the default there.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            int start = lines.IndexOf($"[{section}]");
            for (int i = start + 1; start >= 0 && i < lines.Count && !lines[i].StartsWith('['); i++)
            {
                var parts = lines[i].Split('=', 2);
                if (parts.Length == 2 && !lines[i].StartsWith('#') && parts[0].Trim() == key)
                    return new ConfigEntry<T> { Value = Parse<T>(parts[1].Trim()) };
            }
            if (start < 0)
            {
                if (lines.Count > 0) lines.Add("");
                lines.Add($"[{section}]");
                start = lines.Count - 1;
            }
            lines.InsertRange(start + 1, new[] { "", "## " + description, $"# Default value: {defaultValue}", $"{key} = {defaultValue}" });
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, lines);
            return new ConfigEntry<T> { Value = defaultValue };
        }

        private static T Parse<T>(string text) => typeof(T).IsEnum
            ? (T)Enum.Parse(typeof(T), text, true)
            : (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
    }
}
