// Stand-in for BepInEx's preloader and chainloader: the one start sequence the host and the
// tests share. Patchers first (each one's Initialize), then the game's assemblies, then the
// plug-ins, whose BaseUnityPlugin components are made as the chainloader makes them.
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour { }
}

namespace BepInEx.Preloader
{
    public static class Preloader
    {
        private const BindingFlags Static = BindingFlags.Public | BindingFlags.Static;

        public static void Run(string gameRoot)
        {
            Paths.SetupPaths(gameRoot);
            foreach (var assembly in Load(Paths.PatcherPluginPath))
                foreach (var type in assembly.GetTypes().Where(t => t.GetProperty("TargetDLLs", Static) != null))
                    type.GetMethod("Initialize", Static, null, new System.Type[0], null)?.Invoke(null, null);
            Load(Paths.ManagedPath);
            foreach (var assembly in Load(Paths.PluginPath))
                foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                    new GameObject(type.FullName).AddComponent(type);
        }

        private static Assembly[] Load(string folder) =>
            Directory.GetFiles(folder, "*.dll").OrderBy(f => f).Select(Assembly.LoadFrom).ToArray();
    }
}
