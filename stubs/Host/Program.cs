// Stand-in for the game's executable: does the host's part and no more. It lays out a game
// folder of its own, starts BepInEx there (patchers, game, plug-ins), then plays one short run
// while the add-on's log goes to the console.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        // Where each assembly of this folder goes in the game folder: the mods (../Mods) are
        // plug-ins.
        private static readonly string[] Patchers = { "CompatShield" };
        private static readonly string[] Managed = { "RoR2", "AK.Wwise.Unity.API", "HGUnityUtils", "com.unity.multiplayer-hlapi.Runtime", "UnityEngine.UI" };
        private static readonly string[] Plugins = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == "Plugins").Value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

        private static readonly ManualLogSource Log = Logger.CreateLogSource("Host");

        public static void Main(string[] args)
        {
            Start(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "game"));
            PlayRun();
        }

        // Copies the add-on, the game and the mods into their folders under root, then runs
        // BepInEx's start there.
        public static void Start(string root)
        {
            Copy(Patchers, Path.Combine(root, "BepInEx", "patchers"));
            Copy(Managed, Path.Combine(root, "Game_Data", "Managed"));
            Copy(Plugins, Path.Combine(root, "BepInEx", "plugins"));
            BepInEx.Preloader.Preloader.Run(root);
            Log.LogInfo("settings file: " + File.ReadAllLines(Path.Combine(Paths.ConfigPath, "CompatShield.cfg")).Length + " lines in " + Paths.ConfigPath);
            new GameObject("RoR2Application").AddComponent<RoR2.RoR2Application>();
            new GameObject("GlobalEventManager").AddComponent<RoR2.GlobalEventManager>();
            new GameObject("ProjectileManager").AddComponent<RoR2.Projectile.ProjectileManager>();
        }

        private static void Copy(string[] names, string folder)
        {
            Directory.CreateDirectory(folder);
            foreach (var name in names)
                File.Copy(Path.Combine(AppContext.BaseDirectory, name + ".dll"), Path.Combine(folder, name + ".dll"), true);
        }

        // Run start, a few hundred frames and physics ticks, a stage start, run end, and the
        // frames after it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void PlayRun()
        {
            Log.LogInfo("run start");
            var run = new GameObject("Run").AddComponent<RoR2.Run>();
            Frames(300);
            Log.LogInfo("stage start");
            new GameObject("Stage").AddComponent<RoR2.Stage>();
            Frames(200);
            Log.LogInfo("run end");
            UnityEngine.Object.Destroy(run.gameObject);
            Frames(200);
            Log.LogInfo("done");
        }

        private static void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineLoop.Frame(1f / 60f);
        }
    }
}
