// Stand-in for BepInEx's preloader and chainloader: the one start sequence the host and the
// tests share. Patchers first (each one's Initialize), then the game's assemblies, then the
// plug-ins, whose BaseUnityPlugin components are made as the chainloader makes them; one that
// fails to load or wake is logged and the next one goes on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour { }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // The loaded plug-ins by GUID.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Preloader
{
    public static class Preloader
    {
        private const BindingFlags Static = BindingFlags.Public | BindingFlags.Static;
        private static readonly Logging.ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");

        public static void Run(string gameRoot)
        {
            Paths.SetupPaths(gameRoot);
            foreach (var assembly in Load(Paths.PatcherPluginPath))
                foreach (var type in assembly.GetTypes().Where(t => t.GetProperty("TargetDLLs", Static) != null))
                    type.GetMethod("Initialize", Static, null, new System.Type[0], null)?.Invoke(null, null);
            Load(Paths.ManagedPath);
            var plugins = Load(Paths.PluginPath).SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract).ToArray();
            // Every plug-in is listed before the first one wakes, as if each one that asks about
            // another (a soft dependency) were sorted after it.
            foreach (var meta in plugins.Select(t => t.GetCustomAttribute<BepInPlugin>()).Where(m => m != null))
                Bootstrap.Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
            foreach (var type in plugins)
            {
                try { new GameObject(type.FullName).AddComponent(type); }
                catch (Exception e) { Log.LogError("Error loading [" + type.FullName + "] : " + (e.InnerException ?? e).Message); }
            }
        }

        private static Assembly[] Load(string folder) =>
            Directory.GetFiles(folder, "*.dll").OrderBy(f => f).Select(Assembly.LoadFrom).ToArray();
    }
}
