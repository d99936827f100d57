// Stand-in for BepInEx 5: plug-in attributes, the plug-in base class, console logging and the Chainloader that
// loads plug-in assemblies, dependencies first, and creates each plug-in component so that its Awake runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin() => Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        /// <summary>
        /// Writes straight to the console, while in BepInEx a log source raises events that the
        /// registered listeners, such as the console and the log file, write out.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        public static GameObject ManagerObject { get; private set; }

        /// Loads the plug-ins in the given assembly files. A plug-in whose hard dependency is missing is skipped.
        public static void Load(params string[] paths)
        {
            var log = new ManualLogSource("BepInEx");
            // Two plug-ins with the same GUID make ToDictionary throw here, while BepInEx keeps
            // the newest version and skips the others.
            var found = paths.Select(Assembly.LoadFrom).SelectMany(a => a.GetTypes().Select(t => (t, a)))
                .Where(x => typeof(BaseUnityPlugin).IsAssignableFrom(x.t) && !x.t.IsAbstract && x.t.GetCustomAttribute<BepInPlugin>() != null)
                .ToDictionary(x => x.t.GetCustomAttribute<BepInPlugin>().GUID);
            if (!ManagerObject) { ManagerObject = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(ManagerObject); }
            var done = new HashSet<string>();
            void Start(string guid)
            {
                if (!done.Add(guid)) return;
                var (type, assembly) = found[guid];
                // Only whether a dependency exists is checked; BepInEx also checks versions and
                // incompatibilities and skips a plug-in whose dependency was skipped.
                foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
                {
                    if (found.ContainsKey(dependency.DependencyGUID)) Start(dependency.DependencyGUID);
                    else if ((dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                    { log.LogError($"Skipping {guid}: it needs {dependency.DependencyGUID}"); return; }
                }
                var meta = type.GetCustomAttribute<BepInPlugin>();
                log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                var info = PluginInfos[guid] = new PluginInfo { Metadata = meta, Location = assembly.Location };
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
            }
            foreach (var guid in found.Keys.ToList()) Start(guid);
        }
    }
}
