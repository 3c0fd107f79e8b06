// Stand-in for BepInEx's Paths: the folders of the game and of BepInEx, set by the preloader.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string ManagedPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string PatcherPluginPath { get; private set; }

        internal static void SetupPaths(string gameRoot)
        {
            GameRootPath = gameRoot;
            // The data folder is always "Game_Data" here; BepInEx names it after the game's
            // executable.
            ManagedPath = Path.Combine(gameRoot, "Game_Data", "Managed");
            BepInExRootPath = Path.Combine(gameRoot, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            PatcherPluginPath = Path.Combine(BepInExRootPath, "patchers");
            foreach (var dir in new[] { ManagedPath, ConfigPath, PluginPath, PatcherPluginPath }) Directory.CreateDirectory(dir);
        }
    }
}
