// Stand-in for the BepInEx mod loader: plugin attributes, BaseUnityPlugin, log sources that write
// "[Level  : Source] message" lines to standard output, and a loader (Chainloader) that finds the
// [BepInPlugin] types of assemblies, checks their hard dependencies and adds each to a persistent
// manager object.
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public static class Paths
    {
        /// <summary>
        /// Built from the current working directory here, whereas in BepInEx it is the config
        /// folder under the BepInEx root in the game's directory, whatever the working directory
        /// is.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        public static GameObject ManagerObject { get; private set; }
        public static readonly Dictionary<string, BaseUnityPlugin> Plugins = new Dictionary<string, BaseUnityPlugin>();

        /// <summary>Loads the plugins of the assemblies, each once its hard dependencies are loaded.</summary>
        public static void Load(params Assembly[] assemblies)
        {
            if (!ManagerObject)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
                Plugins.Clear();
            }
            var waiting = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null).ToList();
            bool progress = true;
            while (waiting.Count > 0 && progress)
            {
                progress = false;
                foreach (var t in waiting.ToList())
                {
                    var hard = t.GetCustomAttributes<BepInDependency>()
                        .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency)).Select(d => d.DependencyGUID);
                    if (!hard.All(Plugins.ContainsKey)) continue;
                    var info = t.GetCustomAttribute<BepInPlugin>();
                    log.LogInfo($"Loading [{info.Name} {info.Version}]");
                    Plugins[info.GUID] = (BaseUnityPlugin)ManagerObject.AddComponent(t);
                    waiting.Remove(t);
                    progress = true;
                }
            }
            foreach (var t in waiting)
                log.LogError($"Could not load [{t.GetCustomAttribute<BepInPlugin>().Name}] because it has missing dependencies: " +
                    string.Join(", ", t.GetCustomAttributes<BepInDependency>().Select(d => d.DependencyGUID).Where(g => !Plugins.ContainsKey(g))));
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes straight to standard output, whatever the level. A BepInEx log source instead
        /// raises a log event for its registered listeners (console, log file), and each listener
        /// filters by its configured levels.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}: {SourceName}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
