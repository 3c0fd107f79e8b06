/*
 * Tests the compatibility fixes for the Inferno difficulty and PlayerRespawnSystem by starting and
 * ending runs, since those two install and remove their hooks around a run's start and end.
 * StartRun adds a Run component and steps one frame; EndRun destroys it. Static state the tests
 * change, such as WeaponSlam's pillar prefab, an IL hook on Run or a Hook.OnDetour listener, is
 * put back at the end or in finally. Results are read from game values such as durations, scales
 * and levels, and from lines in the fixture's log.
 */
using System;
using System.Linq;
using System.Reflection;
using EntityStates.BrotherMonster;
using Inferno;
using Inferno.Skill_Misc;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using PlayerRespawnSystem;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.Networking;
using Xunit;
using RespawnSystem = PlayerRespawnSystem.PlayerRespawnSystem;

namespace CompatShield.Tests
{
    // Inferno's and PlayerRespawnSystem's fixes. Each test that starts runs ends them and leaves a
    // fresh run on a normal difficulty, so Inferno's hooks are out again.
    [Collection("Game")]
    public class InfernoTests
    {
        /// <summary>
        /// Shared by the "Game" collection; its log holds lines from earlier tests as well.
        /// </summary>
        private readonly GameFixture fixture;

        public InfernoTests(GameFixture fixture) => this.fixture = fixture;

        private static T StartRun<T>(DifficultyIndex difficulty) where T : Run
        {
            // A component added at runtime gets its Start only when the engine next steps.
            // selectedDifficulty is therefore set before that frame so the run starts on the right
            // difficulty.
            var run = new GameObject("Run").AddComponent<T>();
            run.selectedDifficulty = difficulty;
            EngineLoop.Frame(1f / 60f);
            return run;
        }

        private static Run StartRun(DifficultyIndex difficulty) => StartRun<Run>(difficulty);

        /// <summary>
        /// The destroy is deferred, so the old run goes away during the next StartRun's frame.
        /// </summary>
        private static void EndRun(Run run) => UnityEngine.Object.Destroy(run.gameObject);

        // Mithrix's pillar prefab, whose ghost is only at its Addressables address.
        private static GameObject Pillar(string address, out GameObject ghost)
        {
            // The ghost is registered only under the given address in a new catalog, and the
            // prefab holds just an AssetReference to it, so loading that address is the only way
            // to reach it. Each test passes its own address so that catalogs from earlier tests
            // cannot answer it.
            ghost = new GameObject("PillarGhost");
            var catalog = new ResourceLocationMap();
            catalog.Add(address, ghost);
            Addressables.AddResourceLocator(catalog);
            var prefab = new GameObject("Pillar");
            prefab.AddComponent<ProjectileController>().ghostPrefabAddress = new AssetReference(address);
            // WeaponSlam's static prefab is shared by every slam; the tests set it back to null
            // when they finish.
            return WeaponSlam.pillarProjectilePrefab = prefab;
        }

        private static void Destroy(params GameObject[] objects)
        {
            // Unity's bool conversion skips objects that are null or already destroyed, such as a
            // pillar that was never spawned.
            foreach (var o in objects) if (o) UnityEngine.Object.Destroy(o);
        }

        [Fact]
        public void MithrixSlamFindsThePillarGhostAtItsAddressAndStartsWhenTheHookFails()
        {
            var prefab = Pillar("inferno-ghost-1", out var ghost);
            var run = StartRun(Main.InfernoDiffIndex);
            var slam = new WeaponSlam();
            // OnEnter spawns the pillar. Both the ghost asset and the spawned pillar must end at
            // Inferno's pillarScale.
            slam.OnEnter();
            Assert.Equal(Hooks.pillarScale, ghost.transform.localScale);
            Assert.Equal(Hooks.pillarScale, slam.pillar.transform.localScale);
            Assert.True(fixture.Log.Has("Inferno: Mithrix's pillar ghost loaded from its new address (shown once)"));

            // Without a pillar prefab, Inferno's hook throws before it calls orig.
            WeaponSlam.pillarProjectilePrefab = null;
            var bare = new WeaponSlam();
            bare.OnEnter();
            // A duration equal to baseDuration shows that the slam's own OnEnter still ran after
            // the hook failed.
            Assert.Equal(WeaponSlam.baseDuration, bare.duration);
            Assert.True(fixture.Log.Has("Inferno: Hooks.WeaponSlam crashed before Mithrix's slam started, started it anyway (shown once)"));

            Destroy(slam.pillar, prefab, ghost);
            EndRun(run);
            StartRun(DifficultyIndex.Normal);
        }

        [Fact]
        public void RunEndCleanupTwiceLeavesOneResetHookAndNoDashHook()
        {
            var prefab = Pillar("inferno-ghost-2", out var ghost);
            var inferno = StartRun(Main.InfernoDiffIndex);
            EndRun(inferno);
            var other = StartRun(DifficultyIndex.Normal); // UndoHooks, once
            EndRun(other);                                 // and again, at this run's end
            var dash = new SlideIntroState();
            dash.OnEnter();
            // A dash at its base duration means that cleaning up twice left no dash hook behind.
            Assert.Equal(SlideIntroState.baseDuration, dash.duration);

            // ApplyHooks takes the reset hook out once: none is left to shrink the pillar.
            inferno = StartRun(Main.InfernoDiffIndex);
            var slam = new WeaponSlam();
            slam.OnEnter();
            Assert.Equal(Hooks.pillarScale, slam.pillar.transform.localScale);
            Assert.True(fixture.Log.Has("Inferno: run-end cleanup now removes its Mithrix dash (SlideIntroState) hook instead of stacking another copy"));
            Assert.True(fixture.Log.Has("Inferno: run-end cleanup now keeps at most one copy of its 1 reset hooks (CleanupPillar...)"));

            WeaponSlam.pillarProjectilePrefab = null;
            Destroy(slam.pillar, prefab, ghost);
            EndRun(inferno);
            StartRun(DifficultyIndex.Normal);
        }

        // Another mod's level cap, as RiskyTweaks' Raise Level Cap keeps it.
        public static class RaiseLevelCap
        {
            /// <summary>
            /// Read by the IL hook below in place of the run's own levelCap field.
            /// </summary>
            public static int levelCap = 9999;
        }

        [Fact]
        public void InfernoScalingFindsAnotherModsLevelCapAndShortensCooldowns()
        {
            // The other mod's IL hook has the run read its cap before Inferno's boost goes in.
            var cap = new ILHook(typeof(Run).GetMethod("RecalculateDifficultyCoefficent", BindingFlags.Instance | BindingFlags.NonPublic), il =>
            {
                // Finds the first ldsfld of a field named levelCap and points it at
                // RaiseLevelCap.levelCap. GotoNext throws if no such load exists, which fails the
                // test.
                var read = new ILCursor(il).GotoNext(MoveType.Before, i => i.OpCode == OpCodes.Ldsfld && ((FieldReference)i.Operand).Name == "levelCap").Next;
                read.Operand = il.Module.ImportReference(typeof(RaiseLevelCap).GetField(nameof(RaiseLevelCap.levelCap)));
            });
            var run = StartRun(Main.InfernoDiffIndex);
            run.stageClearCount = 2;
            var enemy = new GameObject("Enemy", typeof(HealthComponent), typeof(SkillLocator));
            var skill = enemy.GetComponent<SkillLocator>().primary = enemy.AddComponent<GenericSkill>();
            skill.baseRechargeInterval = 13f;
            enemy.AddComponent<CharacterBody>();
            try
            {
                // One frame and then one fixed step let the run recompute its difficulty and the
                // enemy its stats before anything is read.
                EngineLoop.Frame(1f / 60f);
                EngineLoop.FixedStep();
                // The level must land within 0.1 above 1 plus levelBoost, which shows the boost
                // was applied even though the run now reads another field for its cap.
                Assert.InRange(run.ambientLevel, 1f + Hooks.levelBoost, 1.1f + Hooks.levelBoost);
                Assert.True(fixture.Log.Has("Inferno: Level and Difficulty Boost applied in front of another mod's level cap (shown once)"));
                // Three stages' worth of 10% off: 13 s becomes 10 s.
                Assert.Equal(10f, skill.finalRechargeInterval, 3);
                Assert.True(fixture.Log.Has("Inferno: Enemy Cooldown Reduction Scaling now shortens enemy cooldowns each stage (it lengthened them)"));
            }
            finally
            {
                Destroy(enemy);
                EndRun(run);
                StartRun(DifficultyIndex.Normal);
                cap.Dispose();
            }
        }

        [Fact]
        public void InfernoKeepsItsHooksBetweenInfernoRunsAndTakesThemOutOnAnotherDifficulty()
        {
            int added = 0;
            Func<Hook, MethodBase, MethodBase, object, bool> count = (hook, from, to, target) =>
            {
                // Counts detours whose target is declared in Inferno's Hooks class. Returning true
                // lets every detour go ahead.
                if (to.DeclaringType == typeof(Hooks)) added++;
                return true;
            };
            var first = StartRun(Main.InfernoDiffIndex);
            Assert.True(InfernoHookChurnFix.Applied);
            int undos = InfernoHookChurnFix.SkippedUndos, applies = InfernoHookChurnFix.SkippedApplies;
            // The listener is attached only after the first run has started, so it sees just the
            // hooks added from then on.
            Hook.OnDetour += count;
            try
            {
                EndRun(first);
                var second = StartRun(Main.InfernoDiffIndex);
                // No new hooks means the second Inferno run reused the first run's hooks, and the
                // skipped undo and skipped apply counters each grow by one.
                Assert.Equal(0, added);
                Assert.Equal(undos + 1, InfernoHookChurnFix.SkippedUndos);
                Assert.Equal(applies + 1, InfernoHookChurnFix.SkippedApplies);
                var dash = new SlideIntroState();
                dash.OnEnter();
                // The dash shortened by dashSpeedUp shows that the kept hooks still act.
                Assert.Equal(SlideIntroState.baseDuration / Hooks.dashSpeedUp, dash.duration);

                EndRun(second);
                StartRun(DifficultyIndex.Normal);
                Assert.False(InfernoHookChurnFix.Applied);
                // The same dash object is entered again after a Normal run started; the full base
                // duration shows the hooks are really gone.
                dash.OnEnter();
                Assert.Equal(SlideIntroState.baseDuration, dash.duration);
            }
            finally { Hook.OnDetour -= count; }
            Assert.True(fixture.Log.Has("Inferno: its enemy skill hooks are now kept between Inferno runs"));
            Assert.True(fixture.Log.Has("Inferno: kept its enemy skill hooks from the earlier Inferno run instead of re-adding them (shown once)"));
            Assert.True(fixture.Log.Has("Inferno: a run on another difficulty started, so its enemy skill hooks from the earlier Inferno run were removed"));
        }

        [Fact]
        public void RespawnSystemIsKeptAcrossRunsWithItsRunStateResetAndRemovedInAnIgnoredMode()
        {
            // Single fails the test unless exactly one plugin object exists.
            var plugin = UnityEngine.Object.FindObjectsOfType<PlayerRespawnSystemPlugin>().Single();
            var first = StartRun(DifficultyIndex.Normal);
            var system = plugin.GetComponents<RespawnSystem>().Single();
            var timed = system.respawnControllers.Values.OfType<TimedRespawnController>().Single();
            var teleporter = system.respawnControllers.Values.OfType<TeleporterRespawnController>().Single();
            // Late in a stage: a player waits to respawn, a timer runs, the teleporter is charged.
            system.playerRespawner.QueueRespawn("p1");
            timed.userRespawnTimers.SetTimer("p2", 30f);
            system.OnTeleporterCharged();
            system.playerRespawner.OnStageAdvancing();

            EndRun(first);
            var second = StartRun(DifficultyIndex.Normal);
            // The same component instance means the system was kept rather than rebuilt. Its
            // queue, stage-advance flag and timers must still be back to a fresh run's state, with
            // the timed controller active and the teleporter controller inactive.
            Assert.Same(system, plugin.GetComponents<RespawnSystem>().Single());
            Assert.Empty(system.playerRespawner.respawnQueue);
            Assert.False(system.playerRespawner.IsAdvancingStage);
            Assert.Empty(timed.userRespawnTimers.timers);
            Assert.True(timed.IsActive);
            Assert.False(teleporter.IsActive);
            Assert.True(fixture.Log.Has("PlayerRespawnSystem: reused its respawn hooks from the earlier run instead of re-adding them (shown once)"));

            EndRun(second);
            // An InfiniteTowerRun is a mode the system ignores, so starting one removes the
            // component.
            var simulacrum = StartRun<InfiniteTowerRun>(DifficultyIndex.Normal);
            Assert.Empty(plugin.GetComponents<RespawnSystem>());
            Assert.True(fixture.Log.Has("PlayerRespawnSystem: a run in a game mode it ignores started, so its respawn hooks from the earlier run were removed"));
            EndRun(simulacrum);
            StartRun(DifficultyIndex.Normal);
        }

        [Fact]
        public void HostsLostDeathTimerObjectIsRegisteredAgain()
        {
            var go = new GameObject("DeathTimer");
            var timer = go.AddComponent<UIDeathTimerController>();
            NetworkServer.Spawn(go);
            ClientScene.SetLocalObject(timer.netId, null); // the host's own client loses track of it
            // On the host, the command must find the object again through its netId and apply
            // exactly one update.
            timer.CmdUpdateAllDeathTimers();
            Assert.Equal(1, timer.timerUpdates);
            Assert.Same(go, ClientScene.FindLocalObject(timer.netId));
            Assert.True(fixture.Log.Has($"PlayerRespawnSystem: the host's own client had lost its death-timer object (netId {timer.netId}); registered it again"));
            Destroy(go);
        }
    }
}
