/*
 * Drives each diagnostic tracer with made-up frames and objects on the running game and matches
 * the lines it logs. Mark takes the count of captured lines and Since returns only the lines after
 * it, so each test looks only at what it caused. Both lock the list that the log listener adds to.
 * Run summaries are written when a run ends, so a test calls StartRun again to close the run it
 * used.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace CompatShield.Tests
{
    // The diagnostic tracers, each on a fresh run of the started game; a test that needs the
    // run-end lines starts the next run to end its own.
    [Collection("Game")]
    public class TracersTests
    {
        private readonly GameFixture fixture;

        public TracersTests(GameFixture fixture) => this.fixture = fixture;

        private List<string> Since(int mark)
        {
            // Copied under the lock so lines logged later cannot change the list while the asserts
            // read it.
            lock (fixture.Log.Lines) return fixture.Log.Lines.Skip(mark).ToList();
        }

        private int Mark()
        {
            lock (fixture.Log.Lines) return fixture.Log.Lines.Count;
        }

        private static void Frames(int count, float seconds)
        {
            // Advances the game loop count times, each frame lasting the given seconds.
            for (int i = 0; i < count; i++) EngineLoop.Frame(seconds);
        }

        // A mod's per-frame work.
        private static void Busy() => Thread.SpinWait(100);

        [Fact]
        public void LagTracerLogsEachWindowEachBigHitchAndTheRunSummary()
        {
            // A subscriber the lag tracer can name; the finally block removes it so later tests do
            // not carry its cost.
            RoR2Application.onUpdate += Busy;
            try
            {
                fixture.StartRun();
                // The run start is when the tracer lists the onUpdate subscribers.
                Assert.True(fixture.Log.Has("per-frame subscriber(s) of RoR2Application.onUpdate"));
                int mark = Mark();
                // 10 s at 20 fps, the first 6 of them the stage-load grace; then one 300 ms frame.
                Frames(205, 0.05f);
                // The 300 ms hitch comes after 205 frames of 50 ms (10.25 s).
                EngineLoop.Frame(0.3f);
                fixture.StartRun();
                var lines = Since(mark);
                // One full window: 1/0.05 gives 20 fps. Its worst frame is 50 ms, so the 300 ms
                // frame is not counted in it and is reported on its own line.
                Assert.Contains(lines, l => l.StartsWith("Info: Lag: ") && l.Contains(" | 20 fps avg, worst frame 50 ms, 0 frame(s) over 100 ms | ") &&
                    l.Contains("per-frame top: CompatShield.Tests:TracersTests.Busy(Update) "));
                Assert.Contains(lines, l => l.StartsWith("Info: Lag: 300 ms frame in "));
                // The summary also says worst frame 50 ms, so the lone hitch line is the only
                // place the 300 ms frame shows.
                Assert.Contains(lines, l => l.StartsWith("Info: Lag summary: 1 window(s) of 10 s, 1 laggy") && l.Contains("; 20 fps average; worst frame 50 ms at "));
                // No Windows here: said once for the whole session, and the lines go on without.
                Assert.Equal(1, fixture.Log.Count("Lag tracer: free RAM and page-fault readings are unavailable (DllNotFoundException"));
            }
            finally { RoR2Application.onUpdate -= Busy; }
        }

        [Fact]
        public void HookTimerNamesTheModHooksOnRecalculateStats()
        {
            // Captured from the mod's Awake, before the game ran, and timed from the first run start.
            Assert.Contains(HookTimerCapture.Snapshot(), h => h.Key == "RoR2.CharacterBody::RecalculateStats" && h.Value.DeclaringType == typeof(DamageBoostMod.DamageBoostPlugin));
            // [1-9]\d* requires at least one mod hook, so a start line reporting 0 mod hooks
            // fails.
            Assert.Matches(@"Hook timer: timing \d+ methods after the run start \(\d+ game methods, [1-9]\d* mod hooks", string.Join("\n", fixture.Log.Lines.ToArray()));
            fixture.StartRun();
            var body = new GameObject("LemurianBody", typeof(HealthComponent)).AddComponent<CharacterBody>();
            body.baseDamage = 10f;
            // Three calls give the timer something to count. Damage 11 against a base of 10 shows
            // a hook on RecalculateStats changed the stat.
            for (int i = 0; i < 3; i++) body.RecalculateStats();
            Assert.Equal(11f, body.damage, 3);
            UnityEngine.Object.Destroy(body.gameObject);
            int mark = Mark();
            // Starting the next run ends this one, which writes the whole-run timing lines.
            fixture.StartRun();
            var lines = Since(mark);
            Assert.Contains(lines, l => l.StartsWith("Info: Hook timer: whole run, ") && l.Contains(" inside the watched game methods and events"));
            // The mod's On hook gets a line of its own, while R2API's IL hook is folded into the
            // game method's line.
            Assert.Contains(lines, l => l.Contains(". DamageBoostMod:DamageBoostPlugin.OnRecalculateStats (hook on CharacterBody.RecalculateStats): "));
            Assert.Contains(lines, l => l.Contains(". CharacterBody.RecalculateStats: ") && l.EndsWith("; IL hooks (counted as game code) by R2API.RecalculateStats"));
        }

        [Fact]
        public void BigHitTracerLogsABigHitAPlayerDeathAndTheRunTally()
        {
            fixture.StartRun();
            var commando = new GameObject("CommandoBody");
            var health = commando.AddComponent<HealthComponent>();
            var player = commando.AddComponent<CharacterBody>();
            player.baseNameToken = "Commando";
            player.baseMaxHealth = 400f;
            player.isPlayerControlled = true;
            var lemurian = new GameObject("LemurianBody", typeof(HealthComponent));
            var attacker = lemurian.AddComponent<CharacterBody>();
            attacker.baseNameToken = "Lemurian";
            attacker.baseDamage = 10f;
            lemurian.AddComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
            var fireball = new GameObject("Fireball(Clone)");
            EngineLoop.Frame(1f / 60f);
            int mark = Mark();
            // 140 is 35% of 400. 12.7x is 140 divided by the Lemurian's damage stat of 11 (base 10
            // raised by the stat hook, as the hook-timer test shows).
            health.TakeDamage(new DamageInfo { attacker = lemurian, inflictor = fireball, damage = 140f, position = commando.transform.position,
                damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary) });
            // A fall hit with no source: 300 is 75% of 400, and the body had 400 - 140 = 260 left,
            // so it dies.
            health.TakeDamage(new DamageInfo { damage = 300f, damageType = new DamageTypeCombo(DamageType.FallDamage, DamageTypeExtended.Generic, DamageSource.NoneSpecified) });
            Assert.False(health.alive);
            foreach (var o in new[] { commando, lemurian, fireball }) UnityEngine.Object.Destroy(o);
            fixture.StartRun();
            var lines = Since(mark);
            Assert.Contains(lines, l => l.StartsWith("Info: Big hit: Commando (CommandoBody) lost 35% of full health in one hit (140 of 400; had 400) in ") &&
                l.Contains(". From: Lemurian (LemurianBody, team Monster). Carried by: Fireball. Type: Generic, skill slot Primary; no crit; proc coefficient 1; " +
                    "procs none; raw damage 140 = 12.7x the attacker's damage stat; hit point 0 m from the victim. Path: "));
            Assert.Contains(lines, l => l.StartsWith("Info: Player death: Commando (CommandoBody) died to a hit of 300 (75% of 400 full health; had 260) in ") &&
                l.Contains(". From: no attacker. Carried by: nothing named. Type: FallDamage; no crit;"));
            // The tally groups hits by source body, carrier and type, giving two groups of one hit
            // each, most frequent first.
            Assert.Contains("Info: Big hits this run: 2 from 2 source(s), most first: LemurianBody via Fireball (Generic) x1; no attacker via nothing named (FallDamage) x1", lines);
        }

        [Fact]
        public void BigHitTracerCountsWhatACritDealt()
        {
            fixture.StartRun();
            var commando = new GameObject("CommandoBody", typeof(HealthComponent));
            var player = commando.AddComponent<CharacterBody>();
            player.baseMaxHealth = 500f;
            player.isPlayerControlled = true;
            EngineLoop.Frame(1f / 60f);
            int mark = Mark();
            // A 65 hit with crit = true deals 130, which is 26% of 500, so the tracer counts the
            // damage after the crit doubling.
            commando.GetComponent<HealthComponent>().TakeDamage(new DamageInfo { damage = 65f, crit = true });
            UnityEngine.Object.Destroy(commando);
            Assert.Contains(Since(mark), l => l.Contains(" lost 26% of full health in one hit (130 of 500; had 500) in "));
        }

        [Fact]
        public void PhysicsPileupTracerNamesWhatPilesUpAfterASlowFrame()
        {
            fixture.StartRun();
            // The crate has two colliders and its clone one, both at the origin: 3 colliders on 2
            // objects in one spot, grouped under the name without "(Clone)".
            var crate = new GameObject("Crate", typeof(Rigidbody), typeof(Collider), typeof(Collider));
            var copy = new GameObject("Crate(Clone)", typeof(Rigidbody), typeof(Collider));
            // Past the 6 s grace after the run's first frame, then one 600 ms frame.
            Frames(130, 0.05f);
            int mark = Mark();
            // 130 frames of 50 ms is 6.5 s, past the grace, so this 600 ms frame is reported.
            EngineLoop.Frame(0.6f);
            UnityEngine.Object.Destroy(crate);
            UnityEngine.Object.Destroy(copy);
            Assert.Contains(Since(mark), l => l.StartsWith("Info: Physics pile-up: 600 ms frame in ") && l.Contains("Crate: 3 colliders on 2 objects, 3 in one spot"));
        }

        [Fact]
        public void LagTracerTimesTheHotPathsAsTheGameRunsThem()
        {
            // One body carrying the components the hot paths need (inventory, health with regen,
            // AI, model, state machine), plus a HUD and a projectile prefab.
            var lemurian = new GameObject("LemurianBody", typeof(Inventory), typeof(HealthComponent), typeof(CharacterBody),
                typeof(BaseAI), typeof(CharacterModel), typeof(EntityStateMachine));
            lemurian.GetComponent<CharacterBody>().regen = 1f;
            var hud = new GameObject("HUD", typeof(HUD));
            var fireball = new GameObject("Fireball", typeof(ProjectileController));
            fixture.StartRun();
            Frames(1, 1f / 60f); // the run's first lag window opens
            // Giving an item and queueing a state that fires the prefab set off the
            // InventoryChanged and FireProjectile paths in the frames that follow.
            lemurian.GetComponent<Inventory>().GiveItem(RoR2Content.Items.NearbyDamageBonus);
            lemurian.GetComponent<EntityStateMachine>().SetNextState(new GenericProjectileBaseState { projectilePrefab = fireball });
            Frames(3, 1f / 60f);
            // WinCalls > 0 means each path was timed at least once in the current window; the path
            // name is the failure message.
            foreach (var path in new[] { "InventoryChanged", "FireProjectile", "Heal", "AI", "Overlays", "HUD" })
                Assert.True(LagTracer.Sinks.Single(s => s.Name == path).WinCalls > 0, path);
            Assert.True(fixture.Log.Has("Lag tracer: timing 15 hot paths from here on"));
            // The last ProjectileController instance is the projectile the state fired, destroyed
            // together with the setup.
            foreach (var o in new[] { lemurian, hud, fireball, InstanceTracker.GetInstancesList<ProjectileController>().Last().gameObject }) UnityEngine.Object.Destroy(o);
        }

        [Fact]
        public void LagTracerTimesTheStatHandlersInsideRecalculateStats()
        {
            // A stat handler that sleeps 20 ms makes every RecalculateStats call take at least
            // that long.
            R2API.RecalculateStatsAPI.StatHookEventHandler slow = (body, args) => Thread.Sleep(20);
            fixture.StartRun();
            R2API.RecalculateStatsAPI.GetStatCoefficients += slow;
            var lemurian = new GameObject("LemurianBody", typeof(HealthComponent), typeof(CharacterBody));
            Frames(1, 1f / 60f);
            R2API.RecalculateStatsAPI.GetStatCoefficients -= slow;
            UnityEngine.Object.Destroy(lemurian);
            // The RecalculateStats sink's window time, in ms, must be between 20 and 1000, so the
            // handler's sleep was counted inside it.
            Assert.InRange(LagTracer.TicksToMs(LagTracer.Sinks.Single(s => s.Name == "RecalculateStats").WinTicks), 20, 1000);
        }
    }
}
