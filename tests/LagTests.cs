/*
 * Tests the guards that bound how much work a frame or tick can do: the physics catch-up limit,
 * the damage-chain queue that runs nested hits later under a per-tick time budget, the gasoline
 * and blast chain limits, and the spacing of stat updates. Each test builds one-health bodies on a
 * line of their own and hooks a game event so that one hit sets off others. Time is driven with
 * EngineLoop.Frame or FixedStep, and finally blocks unhook the handlers and destroy the bodies.
 * Nesting is measured with Open, which counts matching frames on the live call stack, patched
 * copies included.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using UnityEngine;
using Xunit;

namespace CompatShield.Tests
{
    [Collection("Game")]
    public class LagTests
    {
        /// <summary>
        /// Shared by the "Game" collection; its log keeps lines from earlier tests.
        /// </summary>
        private readonly GameFixture fixture;

        public LagTests(GameFixture fixture) { this.fixture = fixture; }

        // Characters one health each, 3 apart on a line of their own.
        private static HealthComponent[] Bodies(int count) => Enumerable.Range(0, count).Select(i =>
        {
            var go = new GameObject("Body " + i);
            // Body i sits at x = −1000 + 3i, so body 9 is at −973.
            go.transform.position = new Vector3(-1000 + 3 * i, 0, 0);
            // Max health and current health are both 1, so a single hit of 1 damage kills.
            go.AddComponent<CharacterBody>().baseMaxHealth = 1f;
            var body = go.AddComponent<HealthComponent>();
            body.health = 1f;
            return body;
        }).ToArray();

        /// <summary>
        /// Destroys each component's whole GameObject, deferred to the end of the frame.
        /// </summary>
        private static void Destroy(IEnumerable<Component> all) { foreach (var c in all) UnityEngine.Object.Destroy(c.gameObject); }

        // How many calls of the game's method are open on the stack right now (as patched, Harmony
        // names it "RoR2.Type.Method_PatchN").
        private static int Open(string method) => new StackTrace().GetFrames()
            .Count(f => Regex.IsMatch(f.GetMethod()?.Name ?? "", "^(RoR2\\.\\w+\\.)?" + method + "(_Patch\\d+)?$"));

        [Fact]
        public void PhysicsCatchUpIsCappedFromTheRunStart()
        {
            Assert.Equal(0.1f, Time.maximumDeltaTime);
            Assert.True(fixture.Log.Has("Physics catch-up: maximumDeltaTime set to 0.10 s (at most 6 physics steps per frame; the game had 0.33 s)"));
            int ticks = 0;
            Action tick = () => ticks++;
            RoR2Application.onFixedUpdate += tick;
            // The one-second frame is clamped to 0.1 s, and 0.1 / (1/60) gives 6 physics steps.
            // Accepting 5 allows for rounding.
            EngineLoop.Frame(1f); // a one-second hitch
            RoR2Application.onFixedUpdate -= tick;
            Assert.InRange(ticks, 5, 6);
        }

        [Fact]
        public void DeepDamageChainRunsAfterTheOuterHit()
        {
            var bodies = Bodies(10);
            var hit = new List<int>();
            int deepest = 0;
            // every hit passes on to the next body, from inside itself
            Action<HealthComponent, DamageInfo> passOn = (body, info) =>
            {
                int i = Array.IndexOf(bodies, body);
                hit.Add(i);
                deepest = Math.Max(deepest, Open("TakeDamageProcess"));
                // Each handler hits the next body from inside the current hit. Without the guard,
                // the stack would grow by one TakeDamageProcess per body.
                if (i + 1 < bodies.Length) bodies[i + 1].TakeDamage(new DamageInfo { damage = 1f });
            };
            HealthComponent.onDamageTaken += passOn;
            try
            {
                bodies[0].TakeDamage(new DamageInfo { damage = 1f });
                // Steps up to 20 ticks, stopping as soon as all ten bodies have been hit, so that
                // hits queued for later get to run.
                for (int t = 0; t < 20 && hit.Count < bodies.Length; t++) EngineLoop.FixedStep();
            }
            finally { HealthComponent.onDamageTaken -= passOn; Destroy(bodies); }
            // The hits stay in order 0 to 9, even though some of them ran from the queue.
            Assert.Equal(Enumerable.Range(0, 10), hit);
            Assert.InRange(deepest, 1, DamageChainGuard.MaxDepth);
            Assert.True(fixture.Log.Has("Damage chain: a hit nested 4 deep was queued to run after the outer hit instead of deeper on the stack (shown once)"));
        }

        [Fact]
        public void DamageChainDrainsWithinTheTickBudgetAndDropsPastTheQueueLimit()
        {
            var bodies = Bodies(10);
            var hit = new List<int>();
            double clock = 0;
            // passesTo[i] lists the bodies that hitting body i sets off: a straight chain from 0
            // to 9, with body 9 setting off none. The handler captures the variable, so
            // reassigning it later changes the chain.
            var passesTo = Enumerable.Range(0, 10).Select(i => i < 9 ? new[] { i + 1 } : new int[0]).ToArray();
            Action<HealthComponent, DamageInfo> passOn = (body, info) =>
            {
                int i = Array.IndexOf(bodies, body);
                hit.Add(i);
                clock += 3; // each hit takes 3 ms
                foreach (var next in passesTo[i]) bodies[next].TakeDamage(new DamageInfo { damage = 1f });
            };
            var realClock = DamageChainGuard.NowMs;
            // Replaces the guard's clock with the counter the handler advances, so the time budget
            // is measured in simulated milliseconds.
            DamageChainGuard.NowMs = () => clock;
            HealthComponent.onDamageTaken += passOn;
            try
            {
                EngineLoop.FixedStep();
                // 4 ms a tick: the first drain runs one queued hit (with the two it nests), the
                // rest waits for later ticks
                bodies[0].TakeDamage(new DamageInfo { damage = 1f });
                Assert.Equal(6, hit.Count);
                // Four more ticks run the rest of the chain.
                for (int t = 0; t < 4; t++) EngineLoop.FixedStep();
                Assert.Equal(Enumerable.Range(0, 10), hit);
                Assert.True(fixture.Log.Has("Damage chain: a backlog of up to 1 waiting hits was spread over 3 physics ticks (0 dropped)"));

                // one hit may wait: of the two hits the third level sets off, the second is dropped
                DamageChainGuard.Configure(1, 0f);
                hit.Clear();
                foreach (var body in bodies) body.health = 1f;
                passesTo = new[] { new[] { 1 }, new[] { 2 }, new[] { 3, 4 }, new int[0], new int[0] };
                bodies[0].TakeDamage(new DamageInfo { damage = 1f });
                // Body 4 is the dropped hit, so the hits stop at body 3.
                Assert.Equal(new[] { 0, 1, 2, 3 }, hit);
                Assert.True(fixture.Log.Has("Damage chain: too many hits waiting behind one hit (limits: 1 at once, 1024 per backlog); the rest of this chain is dropped (shown once)"));
                Assert.True(fixture.Log.Has("Damage chain: a backlog of up to 1 waiting hits was spread over 1 physics ticks (1 dropped)"));
            }
            finally
            {
                HealthComponent.onDamageTaken -= passOn;
                DamageChainGuard.NowMs = realClock;
                DamageChainGuard.Configure(DamageChainGuard.DefaultQueueLimit, DamageChainGuard.DefaultDrainMs);
                for (int t = 0; t < 3; t++) EngineLoop.FixedStep(); // pays back the time the test charged
                Destroy(bodies);
            }
        }

        [Fact]
        public void GasolineChainRunsOneBlastAtATime()
        {
            var bodies = Bodies(10);
            // Body 0 starts dead, like the killed body a gasoline proc starts from.
            bodies[0].health = 0f;
            int deepest = 0;
            Action<HealthComponent, DamageInfo> watch = (body, info) => deepest = Math.Max(deepest, Open("ProcIgniteOnKill"));
            HealthComponent.onDamageTaken += watch;
            try { GlobalEventManager.ProcIgniteOnKill(1f, 1, bodies[0], 4f); }
            finally { HealthComponent.onDamageTaken -= watch; Destroy(bodies); }
            Assert.All(bodies, b => Assert.Equal(0f, b.health));
            // the outer call, still draining, and the one blast it runs
            Assert.Equal(2, deepest);
            Assert.True(fixture.Log.Has("Gasoline: a chain reaction was run one blast at a time (shown once)"));
        }

        [Fact]
        public void BlastChainStopsPastTheMaxDepth()
        {
            var target = Bodies(1)[0];
            target.health = 10f;
            var bomber = new GameObject("Bomber");
            int blasts = 0;
            // every hit sets off the same blast again, from inside the blast
            Action<BlastAttack, BlastAttack.HitPoint> again = (blast, hit) => { blasts++; blast.Fire(); };
            BlastAttack.onHit += again;
            // A single blast of 1 damage and radius 1, centred on the target.
            try { new BlastAttack { attacker = bomber, position = target.transform.position, radius = 1f, baseDamage = 1f }.Fire(); }
            finally { BlastAttack.onHit -= again; Destroy(new Component[] { target, bomber.transform }); }
            // The outer blast and three nested ones hit, and the fourth nested one was stopped. At
            // 1 damage each, health goes from 10 to 6.
            Assert.Equal(4, blasts);
            Assert.Equal(10f - 4f, target.health);
            Assert.True(fixture.Log.Has("Blast chain: stopped 1 nested blast (1 too deep, 0 too late); 3 ran, the chain took "));
            Assert.True(fixture.Log.Has("and the first one stopped came from Bomber"));
        }

        [Fact]
        public void StatUpdatesOfADirtyBodyAreSpacedOut()
        {
            var body = new GameObject("Dirty Body", typeof(HealthComponent)).AddComponent<CharacterBody>();
            int rebuilt = 0;
            for (int t = 0; t < 60; t++) // one second of physics ticks, dirty on each
            {
                body.statsDirty = true;
                EngineLoop.FixedStep();
                // statsDirty cleared after the tick means the stat update ran on that tick.
                if (!body.statsDirty) rebuilt++;
            }
            UnityEngine.Object.Destroy(body.gameObject);
            // 60 ticks at 1/60 s cover one second, and at most one update every 0.2 s gives 5.
            Assert.Equal(5, rebuilt);
            var stage = new GameObject("Stage").AddComponent<Stage>();
            // Starting a Stage and stepping a frame makes the guard write its report for the stage
            // that just ran.
            EngineLoop.Frame(1f / 60f);
            UnityEngine.Object.Destroy(stage.gameObject);
            Assert.True(fixture.Log.Has("Stat limit: one character's automatic stat update now runs at most once every 0.2 s"));
            // The 55 equals the 60 dirty ticks less the 5 updates that ran.
            Assert.Contains(fixture.Log.Lines, l => l.Contains("Stat limit: last stage ran ") && l.Contains("Dirty Body 55"));
        }
    }
}
