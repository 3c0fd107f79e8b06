/*
 * Watches frame times during a run and, when one runs long, counts the scene's enabled colliders
 * and logs a one-line summary of where they pile up. Apply hooks the run start and end events by
 * reflection. OnRunStart resets the per-run timers, sets Running and creates a persistent object
 * whose PhysicsPileupTicker calls Frame every Update. Frame filters out scene-load frames, a grace
 * period after each scene change and repeats within EverySeconds, then hands the Census result to
 * Describe. The static Func fields are the only path to the clock, scene and collider data, so
 * tests can replace them.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CompatShield
{
    /// <summary>
    /// Names what a frame is physics-bound on during a run: a frame that ran
    /// past the trigger makes one pass over the scene's colliders, groups the
    /// moving ones by what they belong to, and logs the groups holding the
    /// most colliders plus the busiest few-meter spot.
    /// </summary>
    public static class PhysicsPileupTracer
    {
        /// <summary>
        /// Seconds are unscaled time. A frame must reach TriggerMs to fire, and a frame over
        /// LoadFrameMs within LoadPendingSeconds of a scene change is taken as that scene's load.
        /// </summary>
        internal const float TriggerMs = 500f, EverySeconds = 10f, SceneGraceSeconds = 6f;
        internal const float LoadFrameMs = 1000f, LoadPendingSeconds = 20f;
        internal const float CellMeters = 4f;
        internal const int TopGroups = 6;
        internal static bool Running;
        internal static int Fired;
        private static bool hooked, failedOnce;
        private static GameObject ticker;
        /// <summary>
        /// int.MinValue stands apart from the handles Frame compares, so the first frame of a run
        /// counts as a scene change and opens the grace and load windows.
        /// </summary>
        private static int lastScene = int.MinValue;
        /// <summary>
        /// lastAt starts far in the past so the first qualifying frame clears the EverySeconds gap.
        /// </summary>
        private static float lastAt = -1e9f, graceUntil = -1f, loadPendingUntil = -1f;
        private sealed class Group
        {
            public string Name; public int Colliders, Triggers;
            /// <summary>
            /// Rigidbody instance IDs, so Owners.Count is the number of bodies in the group.
            /// </summary>
            public readonly HashSet<int> Owners = new HashSet<int>();
            /// <summary>
            /// Packed CellOf key mapped to how many of the group's colliders sit in that cell.
            /// </summary>
            public readonly Dictionary<long, int> Cells = new Dictionary<long, int>();
        }
        /// <summary>One collider, as the census takes it: a collider with no
        /// rigidbody is level geometry and never counts as a hog.</summary>
        public struct Item { public string Name; public int Owner; public bool Trigger; public bool Moving; public long Cell; }

        /// <summary>Hooks RoR2.Run's run start/end events; without them the
        /// tracer is not applied.</summary>
        public static void Apply()
        {
            if (hooked) return;
            // Set before the attempt, so a failed hook is not retried by a later call.
            hooked = true;
            try
            {
                // If RoR2.Run can't be resolved, run is null and the first event throws, which
                // lands in the warning below.
                Type run = Type.GetType("RoR2.Run, RoR2");
                foreach (var e in new[] {new { N = "onRunStartGlobal", H = "OnRunStart" },
                        new { N = "onRunDestroyGlobal", H = "OnRunDestroy" }})
                {
                    var ev = run == null ? null : run.GetEvent(e.N,
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    if (ev == null) throw new MissingMemberException("RoR2.Run." + e.N + " not found");
                    // The handlers are static, so the target is null; each handler takes one
                    // object parameter to match the event's delegate type.
                    ev.AddEventHandler(null, Delegate.CreateDelegate(
                            ev.EventHandlerType, typeof(PhysicsPileupTracer).GetMethod(
                            e.H, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)));
                }
                CompatShieldPatcher.Log.LogInfo(string.Format(
                        "Physics pile-up tracer: during a run, after a frame over {0:0} ms "
                        + "(at most every {1:0} s), ", TriggerMs, EverySeconds)
                        + string.Format("logs which moving objects hold the most colliders and "
                        + "how many of them share one {0:0} m spot", CellMeters));
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogWarning("Physics pile-up tracer: can't watch runs, not applied: " + e.Message);
            }
        }

        private static void OnRunStart(object run)
        {
            try
            {
                ResetRun();
                Running = true;
                // The ticker object is made once, survives scene loads and is reused by later
                // runs.
                if (ticker == null)
                {
                    ticker = new GameObject("CompatShield.PhysicsPileupTracer");
                    ticker.hideFlags = HideFlags.HideAndDontSave;
                    UnityEngine.Object.DontDestroyOnLoad(ticker);
                    ticker.AddComponent<PhysicsPileupTicker>();
                }
            }
            catch (Exception e)
            {
                Running = false;
                CompatShieldPatcher.Log.LogWarning("Physics pile-up tracer: couldn't start for this run: " + e.Message);
            }
        }

        private static void OnRunDestroy(object run)
        {
            Running = false;
        }

        internal static void Frame(float dtSeconds)
        {
            if (!Running) return;
            try
            {
                float now = Now();
                // A failing SceneId reads as scene 0, so tracing goes on.
                int scene = 0; try { scene = SceneId(); } catch { }
                if (scene != lastScene)
                {
                    lastScene = scene;
                    graceUntil = now + SceneGraceSeconds;
                    loadPendingUntil = now + LoadPendingSeconds;
                }
                float frameMs = dtSeconds * 1000f;
                // Example: a scene change at t=100 sets grace to 106 and the load window to 120. A
                // 1500 ms frame at t=103 is skipped as the load and clears the window, so a second
                // long frame in that scene is judged normally.
                if (frameMs > LoadFrameMs && now < loadPendingUntil)
                {
                    // The frame that finished a scene load is not pile-up.
                    loadPendingUntil = -1f;
                    return;
                }
                // Continuing the example, a 700 ms frame at t=107 fires if the last one fired at
                // 97 or earlier; the same frame at t=104 is dropped by the grace.
                if (now < graceUntil || frameMs < TriggerMs || now - lastAt < EverySeconds) return;
                lastAt = now;
                Fired++;
                double begin = ClockMs();
                List<Item> items = Census();
                // The census's own cost is timed and logged, since it runs inside the frame it
                // reports on.
                double censusMs = ClockMs() - begin;
                string where; try { where = "in " + SceneName() + " (" + RunClock() + ")"; }
                        catch { where = "(scene unknown)"; }
                CompatShieldPatcher.Log.LogInfo(Describe(frameMs, where, items, censusMs));
            }
            catch (Exception e)
            {
                // failedOnce is not cleared by a new run, so this warning appears once per
                // process.
                if (failedOnce) return;
                failedOnce = true;
                CompatShieldPatcher.Log.LogWarning("Physics pile-up tracer: couldn't take a census (logged once): " + e.Message);
            }
        }

        internal static string Describe(float ms, string where, List<Item> items, double censusMs)
        {
            int moving = 0, statics = 0;
            Dictionary<string, Group> byName = new Dictionary<string, Group>(StringComparer.Ordinal);
            Dictionary<long, int> overall = new Dictionary<long, int>();
            // A null list reads as an empty census: zero counts and "none".
            foreach (Item x in items ?? new List<Item>())
            {
                if (!x.Moving) { statics++; continue; }
                moving++;
                string n = x.Name ?? "?";
                Group g;
                // Groups are keyed by name with ordinal comparison, so copies of one object, with
                // "(Clone)" already stripped, merge into one group.
                if (!byName.TryGetValue(n, out g)) byName[n] = g = new Group { Name = n };
                g.Colliders++;
                if (x.Trigger) g.Triggers++;
                g.Owners.Add(x.Owner);
                int inCell;
                g.Cells[x.Cell] = g.Cells.TryGetValue(x.Cell, out inCell) ? inCell + 1 : 1;
                int total;
                overall[x.Cell] = overall.TryGetValue(x.Cell, out total) ? total + 1 : 1;
            }
            // Largest groups first, ties broken by name so the order is stable. Every group holds
            // at least one cell, so Max never sees an empty set.
            IEnumerable<string> top = byName.Values.OrderByDescending(g => g.Colliders
                    ).ThenBy(g => g.Name, StringComparer.Ordinal).Take(TopGroups
                    ).Select(g => string.Format("{0}: {1} colliders on {2} objects", g.Name, g.Colliders, g.Owners.Count)
                    + (g.Triggers > 0 ? string.Format(", {0} triggers", g.Triggers) : "")
                    + string.Format(", {0} in one spot", g.Cells.Values.Max()));
            // With no moving colliders the overall map is empty and the densest spot reads 0.
            int densest = overall.Count == 0 ? 0 : overall.Values.Max();
            return string.Format("Physics pile-up: {0:0} ms frame {1}; {2} moving colliders of {3} kinds,"
                    + " {4} in the most crowded {5:0} m spot, {6} static; most: ",
                    ms, where, moving, byName.Count, densest, CellMeters, statics)
                    + (moving == 0 ? "none" : string.Join("; ", top))
                    + string.Format(" (census {0:0} ms)", censusMs);
        }

        /// <summary>One cell per 4 m spot, 21 bits per axis packed into one long.</summary>
        internal static long CellOf(float x, float y, float z)
        {
            // Negative indices wrap in the 21-bit mask: x = -1 gives floor(-0.25) = -1, stored as
            // 0x1FFFFF, while x = 5 gives 1. Indices within about ±2^20 cells (about ±4,000 km)
            // stay distinct; farther ones share keys.
            long a = (long)Math.Floor(x / CellMeters) & 0x1FFFFF;
            long b = (long)Math.Floor(y / CellMeters) & 0x1FFFFF;
            long c = (long)Math.Floor(z / CellMeters) & 0x1FFFFF;
            // Only 63 bits are used, so a key is never negative.
            return (a << 42) | (b << 21) | c;
        }

        private static List<Item> DefaultCensus()
        {
            // Returns colliders on active objects only; disabled colliders are dropped below.
            Collider[] all = UnityEngine.Object.FindObjectsOfType<Collider>();
            List<Item> list = new List<Item>(all.Length);
            Dictionary<int, string> names = new Dictionary<int, string>();
            foreach (Collider c in all)
            {
                if (c == null || !c.enabled) continue;
                var owner = c.attachedRigidbody;
                // A static item carries only Moving = false; Describe just counts it.
                if (owner == null) { list.Add(new Item { Moving = false }); continue; }
                int id = owner.GetInstanceID();
                string n;
                // Names are cached per rigidbody, so a body with many colliders reads its name
                // once.
                if (!names.TryGetValue(id, out n))
                {
                    n = owner.gameObject.name ?? "?";
                    // Seven characters, the length of "(Clone)".
                    if (n.EndsWith("(Clone)")) n = n.Substring(0, n.Length - 7);
                    names[id] = n;
                }
                // The body's position, not the collider's, so all colliders of one body fall in
                // one cell.
                Vector3 p = owner.position;
                list.Add(new Item { Name = n, Owner = id, Trigger = c.isTrigger, Moving = true,
                        Cell = CellOf(p.x, p.y, p.z) });
            }
            return list;
        }

        internal static void ResetRun()
        {
            // Fired and failedOnce survive runs; only ResetForTest clears them too.
            lastScene = int.MinValue; lastAt = -1e9f; graceUntil = -1f; loadPendingUntil = -1f;
        }

        // Host seams: unit tests swap these for fakes.
        internal static Func<float> Now = () => Time.unscaledTime;
        internal static Func<int> SceneId = () => SceneManager.GetActiveScene().handle;
        internal static Func<string> SceneName = () => SceneManager.GetActiveScene().name;
        internal static Func<string> RunClock = () => LagTracer.RunClock();
        internal static Func<List<Item>> Census = DefaultCensus;
        /// <summary>
        /// Stopwatch ticks scaled to milliseconds; only differences between readings are used.
        /// </summary>
        internal static Func<double> ClockMs = () => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;

        internal static void ResetForTest()
        {
            ResetRun();
            Running = false;
            Fired = 0;
            failedOnce = false;
        }
    }

    /// <summary>The MonoBehaviour that ticks the pile-up trace once per frame
    /// while a run is running.</summary>
    public class PhysicsPileupTicker : MonoBehaviour
    {
        /// <summary>
        /// Unscaled delta time, so a slowed or paused time scale does not shrink a long frame.
        /// </summary>
        void Update() => PhysicsPileupTracer.Frame(Time.unscaledDeltaTime);
    }
}
