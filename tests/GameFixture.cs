using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using Xunit;

namespace CompatShield.Tests
{
    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }

    // Starts the add-on once, exactly as the host does (patcher, game, mods), with every job on,
    // and raises one run start. The log is kept from before the start.
    public sealed class GameFixture
    {
        internal const string Settings = @"[1. Spawns and Enemies]
SpawnCreditMultiplier = 1.5
MonsterLimit = 60
PrinterSpawnMultiplier = 2
ScrapperSpawnMultiplier = 0.5
DroneCombinerSpawnMultiplier = 1
DroneSpawnMultiplier = 1.5
DroneNoMinimumStage = true
DroneHealthMultiplier = 2
HardEnemyCap = 40

[2. Artifact of Sacrifice]
DropChanceMultiplier = 2
KeepInteractables = iscChest1
KeptInteractableWeight = 2

[3. Balance]
AcolyteAttackSpeedMultiplier = 1.25
LockedItems = Hoof, Equipment.Fruit, Nope

[4. Lag and Hang Protection]
PhysicsCatchUpCap = 0.1
StatUpdateLimit = 0.2

[8. Diagnostics]
LagTracer = true
SoundTracer = true
HookTimer = true
BigHitTracer = true
PhysicsPileupTracer = true
";

        public readonly string Root = Path.Combine(Path.GetTempPath(), "cs-game-" + Guid.NewGuid().ToString("N"));
        internal readonly LogCapture Log = new LogCapture();
        public MonoBehaviour Run { get; private set; }

        public GameFixture()
        {
            Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(Root, "BepInEx", "config", "CompatShield.cfg"), Settings);
            Host.Program.Start(Root);
            StartRun();
        }

        // Ends the run on, if any, and starts a fresh one.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void StartRun()
        {
            if (RoR2.Run.instance) UnityEngine.Object.Destroy(RoR2.Run.instance.gameObject);
            Run = new GameObject("Run").AddComponent<RoR2.Run>();
            EngineLoop.Frame(1f / 60f);
        }

        // Starts the host program in a process of its own on a game folder whose settings file
        // holds the given text (none when null), and returns what it printed.
        internal static string RunHost(string root, string settings)
        {
            if (settings != null)
            {
                Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
                File.WriteAllText(Path.Combine(root, "BepInEx", "config", "CompatShield.cfg"), settings);
            }
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            start.ArgumentList.Add(root);
            using (var process = Process.Start(start))
            {
                var errors = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, output + errors.Result);
                return output;
            }
        }
    }
}
