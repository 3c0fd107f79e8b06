/*
 * Checks the add-on's sound jobs through AkSoundEngine.PostEvent, which returns 0 for an event
 * that was not played. The tests cover the overlap throttle, the guard that stops loops left on
 * destroyed objects, the Lunar pool hum stop, and the sound tracer's run-end report.
 */
using System;
using CompatShield;
using RoR2;
using UnityEngine;
using Xunit;

namespace CompatShield.Tests
{
    [Collection("Game")]
    public class SoundTests
    {
        private readonly GameFixture game;

        public SoundTests(GameFixture game) => this.game = game;

        [Fact]
        public void StopEventsPassAudioOverlapFixsThrottle()
        {
            var speaker = new GameObject("Speaker");
            // Two Stop_Overlap posts in a row both play, while a second Play_Overlap straight
            // after the first gets 0: the throttle holds back repeats but lets stops through.
            Assert.NotEqual(0u, AkSoundEngine.PostEvent("Stop_Overlap", speaker));
            Assert.NotEqual(0u, AkSoundEngine.PostEvent("Stop_Overlap", speaker));
            Assert.NotEqual(0u, AkSoundEngine.PostEvent("Play_Overlap", speaker));
            Assert.Equal(0u, AkSoundEngine.PostEvent("Play_Overlap", speaker));
            // The same holds when the stop event is posted by its numeric ID instead of by name.
            var stop = AkSoundEngine.GetIDFromString("Stop_OverlapById");
            Assert.NotEqual(0u, AkSoundEngine.PostEvent(stop, speaker));
            Assert.NotEqual(0u, AkSoundEngine.PostEvent(stop, speaker));
            Assert.True(game.Log.Has("AudioOverlapFix: first stop event let through (shown once)"));
            UnityEngine.Object.Destroy(speaker);
        }

        [Fact]
        public void OrphanLoopGuardStopsALoopWhoseObjectIsDestroyed()
        {
            var flamethrower = new GameObject("Flamethrower");
            var loop = AkSoundEngine.PostEvent("Play_Foo_loop", flamethrower);
            UnityEngine.Object.Destroy(flamethrower);
            Assert.False(AkSoundEngine.IsPlaying(loop));
            Assert.True(game.Log.Has("Orphan loop guard: stopped Play_Foo_loop, which 'Flamethrower' left playing as it was destroyed (shown once per sound)"));
        }

        [Fact]
        public void OrphanLoopGuardNamesNoStopThatThrew()
        {
            var stop = SoundTracer.StopPlaying;
            // StopPlaying is static, so it is swapped for one that throws and put back in finally.
            SoundTracer.StopPlaying = id => throw new InvalidOperationException("engine gone");
            try
            {
                SoundTracer.Record("Play_Throwing_loop", null, "Drone", 4242, 7);
                // With the stop failing, OnObjectGone reports 0 loops stopped and no "stopped"
                // line names the sound.
                Assert.Equal(0, SoundTracer.OnObjectGone(4242, "Drone"));
                Assert.False(game.Log.Has("stopped Play_Throwing_loop"));
            }
            finally { SoundTracer.StopPlaying = stop; }
        }

        [Fact]
        public void LunarPoolHumStopsOnceWhenThePoolGoesAway()
        {
            var pool = new GameObject("LunarCauldron, RedToWhite Variant(Clone)");
            pool.AddComponent<ShopTerminalBehavior>().PreStartClient();
            var hum = Util.PlaySound(LunarPoolLoopStopFix.PlayEvent, pool);
            // Stopped must rise by exactly one across both SetActive(false) and Destroy, so the
            // hum is stopped once, not at each step.
            var stopped = LunarPoolLoopStopFix.Stopped;
            pool.SetActive(false);
            UnityEngine.Object.Destroy(pool);
            Assert.Equal(stopped + 1, LunarPoolLoopStopFix.Stopped);
            Assert.False(AkSoundEngine.IsPlaying(hum));
            Assert.True(game.Log.Has("Lunar Cauldron / Cleansing Pool: stopped its idle hum as the pool went away (shown once)"));
        }

        // The guard stops the loops of destroyed objects, so the one left is started with none.
        [Fact]
        public void SoundTracerNamesLoopsLeftAfterTheRunEndsAndEachStartAroundIt()
        {
            void Frames(int count) { for (int i = 0; i < count; i++) EngineLoop.Frame(1f / 60f); }
            // Two turret loops with no object, 30 frames (0.5 s) apart. The run then ends 90
            // frames (1.5 s) after the second, so the report lists the loops at -2.0 s and -1.5 s.
            AkSoundEngine.PostEvent("Play_Turret_loop", null);
            Frames(30);
            AkSoundEngine.PostEvent("Play_Turret_loop", null);
            Frames(90);
            UnityEngine.Object.Destroy(Run.instance.gameObject);
            Frames(160);
            AkSoundEngine.PostEvent("Play_Lobby", null);
            Assert.True(game.Log.Has("Sound tracer: run ended; 1 loop-type sound(s) were started on objects that are now gone and never got a Stop on that object:"));
            Assert.True(game.Log.Has("  Play_Turret_loop on '(no object)' (last started 1.5 s before the run ended, 2x)"));
            Assert.True(game.Log.Has(" Play_Turret_loop@'(no object)'(-2.0s), Play_Turret_loop@'(no object)'(-1.5s)"));
            // This test destroyed the fixture's run, so a new one is started for the tests after
            // it.
            game.StartRun();
        }
    }
}
