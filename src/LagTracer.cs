/*
 * Measures game performance during each run and writes it to the mod log. Apply looks up game
 * methods by reflection and subscribes to run start and run end. At the first run start those
 * methods get a Harmony prefix and postfix that time them into Sink counters; the per-frame
 * subscribers are also patched, and so are the methods that set the stats-dirty flag. Frame,
 * EndOfFrame and FixedStep feed a 10-second window, which CloseWindow turns into one log line and
 * folds into the run totals. Summary reads those totals when the run ends, and ResetRun clears
 * them before the next run. Every entry point returns early unless Running is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CompatShield
{
    // Names the hot paths in a player's log.
    // During a run it logs every few seconds (fps, the worst frame, live monsters/bodies/projectiles, several RAM figures, page faults, and which hot paths ran how long). At the end of the run it sums the whole run up.
    public static class LagTracer
    {
        /// <summary>
        /// Length of one measuring window. Frame closes the window once Now is this far past
        /// winStart, and Summary multiplies it by the window count to report the total measured
        /// time.
        /// </summary>
        internal const float WindowSeconds = 10f;
        /// <summary>
        /// A closed window is laggy when its average fps falls below this. Average fps is winFrames
        /// times 1000 divided by winSum; for example, 400 frames over 10000 ms gives 40 fps, which
        /// is laggy.
        /// </summary>
        internal const float LagFps = 45f;
        /// <summary>
        /// winOver counts frames above this threshold. A single such frame makes the window laggy
        /// unless the window is paused.
        /// </summary>
        internal const float HitchMs = 100f; // past this a frame reads as a hitch, not a slow one
        internal const float BigHitchMs = 250f; // logged the moment it happens, with what is alive at that instant
        /// <summary>
        /// Frame starts this grace period at every scene change. Until ignoreUntil passes, frames,
        /// phases and fixed steps are not counted.
        /// </summary>
        internal const float StageLoadGraceSeconds = 6f; // stage loads land as long first frames, they aren't lag
        internal const float BigHitchEverySeconds = 5f; // no spam during a stage-load stutter
        /// <summary>
        /// The most distinct subscriber methods PatchSubscribers will attempt. subPatched is not
        /// cleared in this class, so once the cap is reached, later runs add no new subscribers.
        /// </summary>
        internal const int MaxSubscribers = 80;

        // Memory figures for the run summary.
        private static Mem memAtStart;
        /// <summary>
        /// Total RAM from the latest memory reading that succeeded. The summary prints it next to
        /// lowFreeMb.
        /// </summary>
        private static long memTotalMb;
        /// <summary>
        /// Run totals built from the per-window differences computed in MemorySegment. A window
        /// adds to a total only when both its start and end snapshots reported that figure.
        /// </summary>
        private static long runFaults;
        private static long runDiskPages;
        private static long runHard;
        /// <summary>
        /// Number of windows that contributed to each memory total. The summary prints the disk and
        /// hard-fault parts only when their count is above zero.
        /// </summary>
        private static int memWindows;
        private static int diskWindows;
        private static int hardWindows;
        /// <summary>
        /// Scene and run clock of the window with the largest hard-fault difference, kept together
        /// with worstHard.
        /// </summary>
        private static string worstHardWhere;

        /// <summary>
        /// OnRunStart sets this after ResetRun, and OnRunDestroy clears it before anything else.
        /// Patches and per-frame calls between runs therefore do nothing.
        /// </summary>
        internal static bool Running;
        /// <summary>
        /// Keeps HookRun from subscribing to the run events a second time.
        /// </summary>
        private static bool runHooked;

        // One window, reset by OpenWindow at its first measured frame.
        private static float winSum, winMax;
        /// <summary>
        /// winFrames counts frames measured outside the grace period; winOver counts those above
        /// HitchMs.
        /// </summary>
        private static int winFrames, winOver;
        /// <summary>
        /// Gen-0 collection count when the window opened. CloseWindow subtracts it to get the
        /// collections that happened inside the window.
        /// </summary>
        private static int gen0AtStart;
        /// <summary>
        /// Fixed steps counted by FixedStep. A value of zero over 30 or more frames marks the
        /// window as paused.
        /// </summary>
        private static int winFixed;
        /// <summary>
        /// Frames that had a valid CPU/GPU timing sample. It is the divisor for the winCpu and
        /// winGpu averages.
        /// </summary>
        private static int winTimed;
        private static double winCpu, winGpu;
        /// <summary>
        /// Sums of the per-window averages, one term per timed window. Dividing by runTimed gives
        /// every window the same weight, however many frames it had.
        /// </summary>
        private static double runCpu, runGpu;
        // Time spent between Update and the end of the frame, and between the end of the frame and the next Update.
        private static double winUpdToEof, winEofToUpd;
        /// <summary>
        /// Number of EndOfFrame calls that added an update-to-end-of-frame span. Both phase
        /// averages are divided by this count.
        /// </summary>
        private static int winPhased;
        /// <summary>
        /// Number of windows that added to runCpu and runGpu.
        /// </summary>
        private static int runTimed;

        // Window and run size, for the summary.
        internal static int Windows { get { return windows; } }
        internal static int LagWindows { get { return lagWindows; } }
        /// <summary>
        /// Scene seen on the previous Frame. A different name starts the stage-load grace period.
        /// </summary>
        private static string lastScene;
        private static int windows, lagWindows; // a laggy one is under LagFps or hit a frame over HitchMs
        /// <summary>
        /// Largest monster count sampled at any window close during the run.
        /// </summary>
        private static int peakMonsters;
        /// <summary>
        /// Sum of the fps of every closed window. Summary divides it by windows to get the run
        /// average.
        /// </summary>
        private static double fpsSum;
        /// <summary>
        /// Largest winMax over all closed windows. worstWhere holds that window's scene, clock and
        /// live counts.
        /// </summary>
        private static float worstMs;
        private static string worstWhere;

        /// <summary>
        /// Harmony instance kept from Apply so patching can happen at a later run start.
        /// PatchSubscribers does nothing while it is null.
        /// </summary>
        private static Harmony harmony;
        /// <summary>
        /// Ensures PatchSinks patches the hot paths and dirty sources only at the first run start.
        /// </summary>
        private static bool sinksPatched;

        // Only 1 in DirtySampleEvery stats-dirty flips and RecalculateStats calls is attributed.
        internal const int DirtySampleEvery = 8;
        /// <summary>
        /// dirtyCounter counts only real false-to-true flips during a run; recalcCounter counts
        /// every RecalculateStats call during a run. Each DirtySampleEvery-th count is sampled.
        /// </summary>
        private static int dirtyCounter;
        private static int recalcCounter;
        /// <summary>
        /// CharacterBody.statsDirty. PatchDirtySources requires it to be a bool before anything is
        /// patched.
        /// </summary>
        private static System.Reflection.FieldInfo statsDirtyField;
        /// <summary>
        /// Turns a buff index into its name. It stays null if the catalog lookup did not resolve,
        /// and the label then shows the bare number.
        /// </summary>
        private static Func<int, string> buffNameOf;
        private static GameObject ticker;
        /// <summary>
        /// Set by the first BuildCounts attempt, whether it succeeded or not, so reflection is
        /// never retried.
        /// </summary>
        private static bool countsReady;
        /// <summary>
        /// All three are null after a failed BuildCounts, and DefaultCounts then reports -1 for
        /// each.
        /// </summary>
        private static Func<int> monsters, bodies, projectiles;
        private static Func<System.Collections.IEnumerable> projectileList;
        /// <summary>
        /// Live counts at one moment. A value of -1 means unavailable, and N prints it as "?".
        /// </summary>
        public struct Live
        {
            public int Monsters;
            public int Bodies;
            public int Projectiles;
        }
        /// <summary>
        /// Memory snapshot from MemReader. Ok covers the RAM figures and Faults, DiskOk covers
        /// DiskPages and HardOk covers Hard; the three uint counters are subtracted between
        /// snapshots.
        /// </summary>
        public struct Mem
        {
            public bool Ok;
            public bool DiskOk;
            public bool HardOk;
            public long FreeMb;
            public long TotalMb;
            public long GameMb;
            public long GamePrivateMb;
            public uint Faults;
            public uint DiskPages;
            public uint Hard;
        }
        /// <summary>
        /// These readers are replaceable delegates. Now (unscaled game time) drives windows, grace
        /// periods and hitch spacing, while Realtime measures the frame-phase spans.
        /// </summary>
        internal static Func<float> Now = () => Time.unscaledTime;
        internal static Func<string> Scene = () => SceneManager.GetActiveScene().name;
        internal static Func<Live> Counts = DefaultCounts;
        internal static Func<IEnumerable<string>> ProjectileNames = DefaultProjectileNames;
        /// <summary>
        /// Ok false means no CPU/GPU timing was available for the frame.
        /// </summary>
        public struct FrameSample { public bool Ok; public double CpuMs, GpuMs; }
        internal static Func<int> Gen0 = () => GC.CollectionCount(0);
        internal static Func<long> Heap = () => GC.GetTotalMemory(false);
        internal static Func<string> RunClock = DefaultRunClock;
        /// <summary>
        /// SampleFrameTiming replaces this delegate with one that returns default the first time
        /// timing throws.
        /// </summary>
        internal static Func<FrameSample> FrameTimes = SampleFrameTiming;
        internal static Func<float> Realtime = () => Time.realtimeSinceStartup;
        internal static Func<Mem> Memory = MemReader.Read;
        internal static Func<long> FaultCount = MemReader.Faults;
        /// <summary>
        /// lastFaults is -1 until a fault reading succeeds. winMaxFaults holds the page faults of
        /// the window's slowest frame, and -1 when that is unknown.
        /// </summary>
        private static long lastFaults = -1, winMaxFaults = -1;
        /// <summary>
        /// lowFreeMb is -1 until the first memory window. worstHard starts at -1 so that any
        /// difference of zero or more replaces it.
        /// </summary>
        private static long lowFreeMb = -1, worstHard = -1;
        /// <summary>
        /// A negative value means no window is open. The next Frame opens one and measures nothing
        /// else that frame.
        /// </summary>
        private static float winStart = -1f;
        /// <summary>
        /// Realtime stamps of the last Frame and the last EndOfFrame; -1 means none, which skips
        /// that phase span.
        /// </summary>
        private static float lastUpdateAt = -1f, lastEofAt = -1f;
        /// <summary>
        /// Frames before this Now value fall in the stage-load grace period.
        /// </summary>
        private static float ignoreUntil = -1f;
        /// <summary>
        /// Starts far in the past so the first big hitch of a run is always logged.
        /// </summary>
        private static float lastBigHitch = -1e9f;
        /// <summary>
        /// Until this time, the first frame over one second is treated as the stage load and
        /// dropped.
        /// </summary>
        private static float loadPendingUntil = -1f;
        // Hot paths found at Apply, patched at the first run start.
        private static readonly List<KeyValuePair<MethodInfo, string>> pending = new List<KeyValuePair<MethodInfo, string>>();
        /// <summary>
        /// SinkPostfix finds the Sink through Harmony's __originalMethod. Hot paths and subscribers
        /// share this one map.
        /// </summary>
        private static readonly Dictionary<MethodBase, Sink> sinkByMethod = new Dictionary<MethodBase, Sink>();
        internal static readonly List<Sink> Sinks = new List<Sink>();
        /// <summary>
        /// WinCalls and WinTicks build up inside a window and are added to Calls and Ticks when it
        /// closes. Ticks are Stopwatch ticks.
        /// </summary>
        internal sealed class Sink
        {
            public readonly string Name;
            public long Calls, Ticks, WinCalls, WinTicks;
            public Sink(string n) { Name = n; }
        }
        // Per-frame subscribers of RoR2Application, timed by being patched at run start.
        internal static readonly List<Sink> SubSinks = new List<Sink>();
        /// <summary>
        /// Holds every subscriber method that was attempted, whether patching worked or not. Failed
        /// ones are not retried and still count toward MaxSubscribers.
        /// </summary>
        private static readonly HashSet<MethodBase> subPatched = new HashSet<MethodBase>();
        // Names who drove the RecalculateStats calls.
        private static readonly Dictionary<string, int> winDirty = new Dictionary<string, int>();
        /// <summary>
        /// Run-long label counts. Both dictionaries are guarded by the lock on winDirty.
        /// </summary>
        private static readonly Dictionary<string, int> runDirty = new Dictionary<string, int>();
        /// <summary>
        /// Assemblies whose names begin with one of these prefixes (ordinal match) count as game or
        /// framework code. DirtySource treats every other assembly as a mod.
        /// </summary>
        private static readonly string[] gamePrefixes = {
            "RoR2", "UnityEngine", "Unity.", "com.unity", "mscorlib", "System",
            "netstandard", "MonoMod", "0Harmony", "BepInEx", "HGUnityUtils",
            "KinematicCharacterController", "Rewired", "Wwise", "Facepunch", "AK.", "Zio", "Mono."
        };
        /// <summary>
        /// Single reusable slot for FrameTimingManager.GetLatestTimings.
        /// </summary>
        private static readonly FrameTiming[] frameTimingBuffer = new FrameTiming[1];

        /// <summary>
        /// Only resolves and queues the methods to time; nothing is patched until PatchSinks runs
        /// at the first run start. Any exception is logged and the tracer stays off.
        /// </summary>
        public static void Apply(Harmony h)
        {
            harmony = h;
            try
            {
                // The assembly-qualified lookup returns null when the game assembly is not loaded,
                // so nothing else is attempted.
                Assembly ror2 = Type.GetType("RoR2.Run, RoR2")?.Assembly;
                if (ror2 == null) { CompatShieldPatcher.Log.LogWarning("Lag tracer: RoR2 assembly not found, not applied"); return; }
                // Parameter types are needed to pick exact overloads. When one is missing, null
                // goes to Queue, which warns and skips that path.
                Type di = ror2.GetType("RoR2.DamageInfo");
                // GetMethod with an explicit parameter list matches one signature only and returns
                // null if it is absent. An empty list means the parameterless overload.
                Queue(ror2.GetType("RoR2.CharacterBody")?.GetMethod("RecalculateStats", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null), "RecalculateStats");
                Queue(di == null ? null : ror2.GetType("RoR2.HealthComponent")?.GetMethod("TakeDamageProcess", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { di }, null), "TakeDamage");
                Queue(di == null ? null : ror2.GetType("RoR2.GlobalEventManager")?.GetMethod("OnHitEnemy", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { di, typeof(GameObject) }, null), "OnHitEnemy");
                Type dr = ror2.GetType("RoR2.DamageReport");
                Queue(dr == null ? null : ror2.GetType("RoR2.GlobalEventManager")?.GetMethod("OnCharacterDeath", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { dr }, null), "OnCharacterDeath");
                Queue(ror2.GetType("RoR2.CharacterBody")?.GetMethod("OnInventoryChanged", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null), "InventoryChanged");
                Queue(ror2.GetType("RoR2.BulletAttack")?.GetMethod("Fire", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null), "BulletFire");
                Type pi = ror2.GetType("RoR2.Projectile.FireProjectileInfo");
                Queue(pi == null ? null : ror2.GetType("RoR2.Projectile.ProjectileManager")?.GetMethod("FireProjectile", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { pi }, null), "FireProjectile");
                Type pm = ror2.GetType("RoR2.ProcChainMask");
                Queue(pm == null ? null : ror2.GetType("RoR2.HealthComponent")?.GetMethod("Heal", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(float), pm, typeof(bool) }, null), "Heal");
                // Body/AI/states run every frame per enemy.
                Queue(ror2.GetType("RoR2.CharacterBody")?.GetMethod("FixedUpdate", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null), "BodyFixed");
                Queue(ror2.GetType("RoR2.CharacterAI.BaseAI")?.GetMethod("FixedUpdate", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null), "AI");
                Queue(ror2.GetType("RoR2.EntityStateMachine")?.GetMethod("FixedUpdate", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null), "States");
                Queue(ror2.GetType("RoR2.CharacterModel")?.GetMethod("UpdateOverlays", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null), "Overlays");
                Queue(ror2.GetType("RoR2.UI.HUD")?.GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null), "HUD");
                // The game's own Update/FixedUpdate, which run the RoR2Application.onUpdate/onFixedUpdate subscribers (see PatchSubscribers)
                Queue(ror2.GetType("RoR2.RoR2Application")?.GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null), "AppUpdate");
                Queue(ror2.GetType("RoR2.RoR2Application")?.GetMethod("FixedUpdate", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null), "AppFixed");
                // Run events are hooked after queuing. PatchSinks, which reads pending, only runs
                // from the run-start handler.
                HookRun();
                CompatShieldPatcher.Log.LogInfo($"Lag tracer: during a run, every {WindowSeconds:0} s logs fps, the worst frame, live monsters/bodies/projectiles, time in " +
                    $"{pending.Count} hot paths (timed from the first run start), GC work, free RAM and the game's page faults (Info when under {LagFps:0} fps or a frame passed {HitchMs:0} ms, Debug otherwise); " +
                    "a run-end summary names the worst moment");
            }
            catch (Exception e) { CompatShieldPatcher.Log.LogError("Lag tracer failed to apply: " + e); }
        }
        /// <summary>
        /// A method that did not resolve is reported by name and left out, so the count in the
        /// Apply log line covers only found methods.
        /// </summary>
        private static void Queue(MethodInfo m, string name)
        {
            if (m == null) { CompatShieldPatcher.Log.LogWarning("Lag tracer: " + name + " not found (game updated?), not timed"); return; }
            pending.Add(new KeyValuePair<MethodInfo, string>(m, name));
        }
        /// <summary>
        /// Patches each target on its own, so one failure costs only that path. Sinks holds only
        /// the paths that patched successfully.
        /// </summary>
        private static void PatchSinks()
        {
            if (sinksPatched) return;
            sinksPatched = true;
            int n = 0;
            foreach (var tgt in pending)
            {
                try
                {
                    var s = new Sink(tgt.Value);
                    // The map entry is added after patching. A postfix that runs before it exists
                    // finds no sink and counts nothing.
                    harmony.Patch(tgt.Key,
                        prefix: M("SinkPrefix"), postfix: M("SinkPostfix"));
                    sinkByMethod[tgt.Key] = s;
                    Sinks.Add(s);
                    n++;
                }
                catch (Exception e) { CompatShieldPatcher.Log.LogWarning("Lag tracer: couldn't time " + tgt.Value + ": " + e.Message); }
            }
            CompatShieldPatcher.Log.LogInfo($"Lag tracer: timing {n} hot paths from here on");
            // Stats-dirty attribution is set up here, once, together with the hot paths.
            var ror2 = Type.GetType("RoR2.Run, RoR2")?.Assembly;
            if (ror2 != null) PatchDirtySources(ror2);
        }
        // Subscribers are patched at each run start, so mods that subscribed after Apply are covered too, up to MaxSubscribers.
        private static void PatchSubscribers()
        {
            try
            {
                var app = Type.GetType("RoR2.RoR2Application, RoR2");
                if (app == null || harmony == null) return;
                int n = 0;
                // The invocation list of the backing field is whatever is subscribed right now, dedup by MethodInfo.
                foreach (string ev in new[] { "onUpdate", "onFixedUpdate", "onLateUpdate" })
                {
                    // Reads the static delegate field behind the event. It is null when the event
                    // has no subscribers, and that event is then skipped.
                    var backing = app.GetField(ev, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) as Delegate;
                    if (backing == null) continue;
                    foreach (var d in backing.GetInvocationList())
                    {
                        var m = d.Method;
                        if (m == null || m.DeclaringType == null) continue;
                        // The cap check comes before the duplicate check. After MaxSubscribers
                        // attempts, every remaining delegate is skipped.
                        if (subPatched.Count >= MaxSubscribers) continue;
                        if (subPatched.Contains(m)) continue;
                        // The tracer's own handlers (the ticker) are free and none of its business.
                        if (m.DeclaringType.Assembly == typeof(LagTracer).Assembly) continue;
                        // The method is recorded before patching, so a method that fails to patch
                        // is not tried again in later runs.
                        subPatched.Add(m);
                        string name = SubName(m, ev);
                        try
                        {
                            var s = new Sink(name);
                            harmony.Patch(m, prefix: M("SinkPrefix"), postfix: M("SinkPostfix"));
                            sinkByMethod[m] = s;
                            SubSinks.Add(s);
                            n++;
                        }
                        catch (Exception e) { CompatShieldPatcher.Log.LogDebug("Lag tracer: can't time " + name + ": " + e.Message); }
                    }
                }
                if (n > 0) CompatShieldPatcher.Log.LogInfo($"Lag tracer: timing {SubSinks.Count} per-frame subscriber(s) of RoR2Application.onUpdate / onFixedUpdate / onLateUpdate, by mod");
            }
            catch (Exception e) { CompatShieldPatcher.Log.LogWarning("Lag tracer: per-frame subscriber scan failed: " + e.Message); }
        }
        // "Assembly:Class.Method(Event)"; a lambda reads as its enclosing class and method.
        internal static string SubName(MethodBase m, string evName)
        {
            var dt = m.DeclaringType;
            var asm = dt.Assembly.GetName().Name;
            string cls = dt.Name;
            // A compiler-generated container is named after the class that encloses it.
            if (cls.StartsWith("<") && dt.DeclaringType != null) cls = dt.DeclaringType.Name;
            string mn = m.Name;
            int gt = mn.IndexOf('>');
            // The length check on gt needs a name between the brackets. A name like "<>m" stays as
            // it is.
            if (mn.StartsWith("<") && gt > 1) mn = mn.Substring(1, gt - 1); // lambda: <Method>b__...
            string evShort = evName.StartsWith("on") ? evName.Substring(2) : evName;
            return asm + ":" + cls + "." + mn + "(" + evShort + ")";
        }
        /// <summary>
        /// These add a sink without patching anything, so the window and summary code can run on
        /// hand-filled counters.
        /// </summary>
        internal static Sink AddSinkForTest(string name) { var s = new Sink(name); Sinks.Add(s); return s; }
        internal static Sink AddSubSinkForTest(string name) { var s = new Sink(name); SubSinks.Add(s); return s; }
        /// <summary>
        /// For example, "RoR2" and "UnityEngine.CoreModule" match. So does any name that merely
        /// starts with a prefix, since the match is a plain ordinal prefix test.
        /// </summary>
        internal static bool IsGameAssembly(string asm)
        {
            return gamePrefixes.Any(p => asm.StartsWith(p, StringComparison.Ordinal));
        }
        // The first frame in the stack worth naming: the first mod frame is the answer; detour pass-throughs name the game method they wrap; otherwise the first game frame.
        internal static string DirtySource(IEnumerable<MethodBase> frames, string target = null)
        {
            MethodBase firstGame = null; // first game frame, the fallback answer
            string via = null; // a detour pass-through, named after the game method it wraps
            var walked = new List<string>(); // frames walked past so far, for naming a detour pass-through below
            foreach (var f in frames)
            {
                // Frames with no declaring type, such as some dynamic methods, carry nothing to
                // name and are skipped.
                var m = f?.DeclaringType == null ? null : f;
                if (m == null) continue;
                // Example: "DMD<RoR2.CharacterBody::RecalculateStats>" adds
                // "RoR2.CharacterBody::RecalculateStats", the same form used for real game frames
                // below.
                if (IsWrapperFrame(m)) { walked.Add(WrappedMethod(m.Name)); continue; }
                var asm = m.DeclaringType.Assembly.GetName().Name;
                if (asm == "CompatShield") continue; // our own patches sit in the stack of every dirty source above it
                if (IsGameAssembly(asm))
                {
                    // Uses the "FullName::Name" form that PassThroughOf searches for.
                    if (asm == "RoR2") walked.Add(m.DeclaringType.FullName + "::" + m.Name);
                    // The target method on CharacterBody itself is passed over, so the fallback
                    // names its caller instead of the method being attributed.
                    if (firstGame == null && asm == "RoR2" && (target == null || m.Name != target || m.DeclaringType.Name != "CharacterBody")) firstGame = m;
                    continue;
                }
                // Hooks that belong to the chain of the target itself are passed over rather than
                // blamed as the driver.
                if (IsChainHook(m, target)) continue;
                var passThrough = PassThroughOf(m, walked);
                // Only the first pass-through is kept. The walk continues, because a real mod
                // frame further out is the better answer.
                if (passThrough != null) { if (via == null) via = "game:" + passThrough; continue; }
                return ModName(m);
            }
            if (via != null) return via;
            // Example: when only RoR2 frames are found and the first eligible one is
            // CharacterBody.FixedUpdate, the result is "game:CharacterBody.FixedUpdate".
            return firstGame == null ? "game" : "game:" + firstGame.DeclaringType.Name + "." + firstGame.Name;
        }
        // The part between the first '<' and the last '>' of a wrapper frame's name, or the name itself.
        internal static string WrappedMethod(string name)
        {
            int lt = name.IndexOf('<'), gt = name.LastIndexOf('>');
            if (lt < 0 || gt <= lt) return name;
            return name.Substring(lt + 1, gt - lt - 1);
        }

        // A hook whose first parameter is an On.X+orig_Y delegate, where a walked frame is X::Y, passes through to that game method: "Type.Method".
        internal static string PassThroughOf(MethodBase m, List<string> walked)
        {
            if (walked.Count == 0) return null;
            var ps = m.GetParameters();
            if (ps.Length == 0) return null;
            string first = ps[0].ParameterType.FullName ?? "";
            int cut = first.IndexOf("+orig_", StringComparison.Ordinal);
            // cut must be at least 3 so the type part after "On." is not negative in length.
            if (cut < 3 || !first.StartsWith("On.", StringComparison.Ordinal)) return null;
            string type = first.Substring(3, cut - 3), method = first.Substring(cut + 6);
            string tag = type + "::";
            foreach (string w in walked)
            {
                if (!w.StartsWith(tag, StringComparison.Ordinal)) continue;
                string name = w.Substring(tag.Length);
                // A delegate name equal to the game method, or the game method name followed by
                // "_" and more, counts as a match.
                if (method == name || method.StartsWith(name + "_", StringComparison.Ordinal))
                    return type.Substring(type.LastIndexOf('.') + 1) + "." + name;
            }
            return null;
        }

        // A detour-generated frame (DMD, trampoline, hook or a "Type::Method" name).
        internal static bool IsWrapperFrame(MethodBase m)
        {
            return m.Name.StartsWith("DMD<", StringComparison.Ordinal) || m.Name.StartsWith("Trampoline<", StringComparison.Ordinal) || m.Name.StartsWith("Hook<", StringComparison.Ordinal) || m.Name.IndexOf("::", StringComparison.Ordinal) >= 0;
        }
        /// <summary>
        /// True when the method name contains the target (for example a hook named after
        /// RecalculateStats), or when its first parameter is a CharacterBody orig_ or hook_
        /// delegate.
        /// </summary>
        internal static bool IsChainHook(MethodBase m, string target)
        {
            if (target != null && m.Name.IndexOf(target, StringComparison.Ordinal) >= 0) return true;
            // A hook on CharacterBody's detour chain, taking an orig_/hook_ delegate first.
            var ps = m.GetParameters();
            if (ps.Length == 0) return false;
            string p0 = ps[0].ParameterType.FullName ?? "";
            return p0.StartsWith("On.RoR2.CharacterBody+orig_", StringComparison.Ordinal) || p0.StartsWith("On.RoR2.CharacterBody+hook_", StringComparison.Ordinal);
        }
        // "Assembly:Class.Method", a lambda named after its enclosing class and method.
        private static string ModName(MethodBase m)
        {
            var dt = m.DeclaringType;
            string cls = dt.Name;
            if (cls.StartsWith("<") && dt.DeclaringType != null) cls = dt.DeclaringType.Name;
            string mn = m.Name;
            int gt = mn.IndexOf('>');
            if (mn.StartsWith("<") && gt > 1) mn = mn.Substring(1, gt - 1);
            return dt.Assembly.GetName().Name + ":" + cls + "." + mn;
        }
        // Watches the methods that set CharacterBody.statsDirty; the postfix counts only the flips from false to true.
        // RecalculateStats itself gets a prefix that names its caller.
        private static void PatchDirtySources(Assembly ror2)
        {
            try
            {
                Type cb = ror2.GetType("RoR2.CharacterBody");
                Type buffIndex = ror2.GetType("RoR2.BuffIndex");
                Type buffDef = ror2.GetType("RoR2.BuffDef");
                statsDirtyField = cb?.GetField("statsDirty", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (statsDirtyField == null || statsDirtyField.FieldType != typeof(bool))
                { CompatShieldPatcher.Log.LogWarning("Lag tracer: CharacterBody.statsDirty not found (game updated?), stats-dirty attribution off"); return; }
                // BuffCatalog.GetBuffDef turns a dirtied buff's index into its name
                MethodInfo getDef = buffIndex == null ? null : ror2.GetType("RoR2.BuffCatalog")?.GetMethod("GetBuffDef", BindingFlags.Public | BindingFlags.Static, null, new Type[] { buffIndex }, null);
                // Enum.ToObject turns the int back into a BuffIndex value for the reflective call.
                // The label uses the name of the returned Unity object.
                if (getDef != null) buffNameOf = i => (getDef.Invoke(null, new object[] { Enum.ToObject(buffIndex, i) }) as UnityEngine.Object)?.name;
                // Entries are null where a method or parameter type did not resolve; the loop
                // skips them.
                var watched = new[] {
                    cb.GetMethod("MarkAllStatsDirty", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null),
                    buffIndex == null ? null : cb.GetMethod("SetBuffCount", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { buffIndex, typeof(int) }, null),
                    buffDef == null ? null : cb.GetMethod("AddTimedBuffInternal", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { buffDef, typeof(float), typeof(float) }, null),
                    cb.GetMethod("OnInventoryChanged", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null),
                    cb.GetMethod("UpdateOutOfCombatAndDanger", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null),
                    cb.GetMethod("OnTeamLevelChanged", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null),
                };
                int n = 0;
                foreach (var u in watched)
                {
                    if (u == null) continue;
                    // The prefix records whether the flag was already set, and the postfix
                    // compares it afterwards. Together they count only false-to-true flips.
                    try { harmony.Patch(u, prefix: DirtyPatches.Method("DirtyPrefix"), postfix: DirtyPatches.Method("DirtyPostfix")); n++; }
                    catch (Exception e) { CompatShieldPatcher.Log.LogDebug("Lag tracer: can't watch " + u.Name + ": " + e.Message); }
                }
                var recalc = cb.GetMethod("RecalculateStats", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null);
                if (recalc != null)
                {
                    // Only a prefix is needed, since RecalcPrefix records who called and times
                    // nothing.
                    try { harmony.Patch(recalc, prefix: M("RecalcPrefix")); n++; }
                    catch (Exception e) { CompatShieldPatcher.Log.LogDebug("Lag tracer: can't watch RecalculateStats callers: " + e.Message); }
                }
                CompatShieldPatcher.Log.LogInfo($"Lag tracer: watching {n} ways stats get dirtied (only real statsDirty flips count, 1 in {DirtySampleEvery} sampled) to name who drives RecalculateStats");
            }
            catch (Exception e) { CompatShieldPatcher.Log.LogWarning("Lag tracer: stats-dirty attribution failed to apply: " + e.Message); }
        }
        /// <summary>
        /// Reads the flag by reflection. Because a failed read returns true, DirtyPrefix then
        /// records "already dirty", and the matching postfix skips that call.
        /// </summary>
        private static bool StatsDirty(object body)
        {
            try { return (bool)statsDirtyField.GetValue(body); }
            catch { return true; } // field not readable: count as dirty, better noisier than silent
        }
        /// <summary>
        /// Samples the call stack on one RecalculateStats call in eight and credits the caller with
        /// eight calls.
        /// </summary>
        private static void RecalcPrefix(object __instance)
        {
            // The counter only advances during a run. For example, 80 calls give 10 samples and a
            // tally of 80.
            if (!Running || ++recalcCounter % DirtySampleEvery != 0) return;
            try
            {
                // Skipping one frame leaves out this prefix itself. File information is not
                // requested, which keeps the capture lighter.
                var stack = new StackTrace(1, false).GetFrames();
                string src = stack == null ? "game" : DirtySource(stack.Select(f => f.GetMethod()), "RecalculateStats");
                // A source of CharacterBody.FixedUpdate means the game recalculated because the
                // flag was set, so it gets a label of its own.
                if (src.StartsWith("game:CharacterBody.FixedUpdate")) src = "the dirty flag (FixedUpdate)";
                Tally("RecalculateStats by " + src, DirtySampleEvery);
            }
            catch { /* never break the game for a log line */ }
        }
        /// <summary>
        /// Nested class for the dirty-flag patches, resolved through its own Method helper.
        /// </summary>
        internal static class DirtyPatches
        {
            internal static HarmonyMethod Method(string name)
            {
                return new HarmonyMethod(typeof(DirtyPatches).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static));
            }
            /// <summary>
            /// __state is true when the body was already dirty, or when no run is active.
            /// </summary>
            internal static void DirtyPrefix(object __instance, out bool __state)
            {
                __state = Running && StatsDirty(__instance);
            }
            /// <summary>
            /// Counts a flip only when the flag was clear before the call and set after it. Every
            /// eighth flip gets a label and a stack-derived source.
            /// </summary>
            internal static void DirtyPostfix(object __instance, MethodBase __originalMethod, object[] __args, bool __state)
            {
                if (!Running || __state) return; // already dirty before the call: not a flip
                try
                {
                    if (!StatsDirty(__instance)) return;
                    // Only real flips advance this counter, so the one-in-eight sampling applies
                    // to flips and not to calls.
                    if (++dirtyCounter % DirtySampleEvery != 0) return;
                    string what = __originalMethod.Name;
                    // The first argument is a boxed BuffIndex, and Convert.ToInt32 turns it into
                    // the index looked up by buffNameOf.
                    if (what == "SetBuffCount" && __args != null && __args.Length == 2)
                        what = "buff " + (buffNameOf?.Invoke(Convert.ToInt32(__args[0])) ?? Convert.ToInt32(__args[0]).ToString());
                    else if (what == "AddTimedBuffInternal")
                        what = "timed buff " + ((__args != null && __args.Length != 0 ? __args[0] as UnityEngine.Object : null)?.name ?? "?");
                    else if (what == "OnInventoryChanged") what = "inventory";
                    else if (what == "UpdateOutOfCombatAndDanger") what = "combat state";
                    else if (what == "OnTeamLevelChanged") what = "team level";
                    // Skipping one frame leaves out this postfix, so the walk starts at the
                    // patched method's callers.
                    var stack = new StackTrace(1, false).GetFrames();
                    string src = stack == null ? "game" : DirtySource(stack.Select(f => f.GetMethod()), __originalMethod.Name);
                    Tally(what + " by " + src, DirtySampleEvery);
                }
                catch { }
            }
        }
        /// <summary>
        /// True only for false before and true after, the same rule DirtyPostfix applies.
        /// </summary>
        internal static bool IsFlip(bool before, bool after) => !before && after;
        /// <summary>
        /// Adds to the window and run counts under one lock. Tally("x", 8) twice leaves "x" at 16
        /// in both dictionaries.
        /// </summary>
        internal static void Tally(string label, int n = 1)
        {
            lock (winDirty) { int c; winDirty[label] = (winDirty.TryGetValue(label, out c) ? c : 0) + n; int t; runDirty[label] = (runDirty.TryGetValue(label, out t) ? t : 0) + n; }
        }
        /// <summary>
        /// Clears the sink lists and run state and stops measuring. subPatched and the patches
        /// themselves are left in place.
        /// </summary>
        internal static void ResetForTest()
        {
            Sinks.Clear(); SubSinks.Clear(); sinkByMethod.Clear(); ResetRun();
            Running = false;
        }
        /// <summary>
        /// Gives the highest counts first, in the form "inventory by MyMod:Plugin.Hook ~24x". The
        /// "~" marks counts scaled up from samples.
        /// </summary>
        private static string TopDirty(Dictionary<string, int> d, int take)
        {
            lock (winDirty)
            {
                return string.Join(", ", d.OrderByDescending(kv => kv.Value)
                    .Take(take).Select(kv => $"{kv.Key} ~{kv.Value}x"));
            }
        }
        /// <summary>
        /// Resolves a private static method of this class by name as a Harmony patch.
        /// </summary>
        private static HarmonyMethod M(string name)
        {
            return new HarmonyMethod(typeof(LagTracer).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));
        }
        /// <summary>
        /// The start timestamp travels to the postfix through Harmony's __state.
        /// </summary>
        private static void SinkPrefix(out long __state) { __state = Stopwatch.GetTimestamp(); }
        /// <summary>
        /// Adds the elapsed Stopwatch ticks to the window counters of the sink mapped to the
        /// patched method. Methods with no sink are ignored.
        /// </summary>
        private static void SinkPostfix(long __state, MethodBase __originalMethod)
        {
            Sink s;
            if (__originalMethod != null && sinkByMethod.TryGetValue(__originalMethod, out s))
            { s.WinTicks += Stopwatch.GetTimestamp() - __state; s.WinCalls++; }
        }

        private static void HookRun()
        {
            // Guarded so the handlers are attached only once.
            if (runHooked) return; runHooked = true;
            try
            {
                var runType = Type.GetType("RoR2.Run, RoR2");
                foreach (var ev in new[] { ("onRunStartGlobal", "OnRunStart"), ("onRunDestroyGlobal", "OnRunDestroy") })
                {
                    var e = runType?.GetEvent(ev.Item1, BindingFlags.Public | BindingFlags.Static);
                    // A missing event throws into the catch below, which warns and stops the loop;
                    // handlers attached before that stay attached.
                    if (e == null) throw new MissingMemberException("RoR2.Run." + ev.Item1 + " not found");
                    e.AddEventHandler(null, Delegate.CreateDelegate(e.EventHandlerType,
                        typeof(LagTracer).GetMethod(ev.Item2, BindingFlags.NonPublic | BindingFlags.Static)));
                }
            }
            catch (Exception e) { CompatShieldPatcher.Log.LogWarning("Lag tracer: can't watch runs, so it logs nothing: " + e.Message); }
        }

        /// <summary>
        /// The order matters. Patching comes before ResetRun so new sinks start from zero, and
        /// Running is set only after the reset so no frame sees the previous run's state.
        /// </summary>
        private static void OnRunStart(object run)
        {
            try
            {
                MemReader.RunStarted();
                // Has an effect only at the first run start; later calls return at once.
                PatchSinks();
                PatchSubscribers();
                ResetRun();
                Running = true;
                EnsureTicker();
            }
            catch (Exception e) { Running = false; CompatShieldPatcher.Log.LogWarning("Lag tracer: couldn't start for this run: " + e.Message); }
        }
        /// <summary>
        /// Creates one hidden object that survives scene loads. Later runs reuse it.
        /// </summary>
        private static void EnsureTicker()
        {
            if (ticker != null) return;
            ticker = new GameObject("CompatShield.LagTracer") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(ticker);
            ticker.AddComponent<LagTracerTicker>();
        }
        /// <summary>
        /// Clearing Running first stops the patches and Frame from changing totals while Summary
        /// reads them.
        /// </summary>
        private static void OnRunDestroy(object run)
        {
            Running = false;
            MemReader.RunEnded();
            try { foreach (var line in Summary()) CompatShieldPatcher.Log.LogInfo(line); }
            catch (Exception e) { CompatShieldPatcher.Log.LogError("Lag tracer: summary failed: " + e); }
        }
    /// <summary>
    /// Sets winStart to -1 so the next Frame opens a fresh window. It also zeroes every sink and
    /// the dirty tallies.
    /// </summary>
    internal static void ResetRun()
    {
        windows = lagWindows = peakMonsters = 0;
        fpsSum = 0; worstMs = 0; worstWhere = null;
        runCpu = runGpu = 0; runTimed = 0;
        lastScene = null;
        ignoreUntil = -1f; lastBigHitch = -1e9f; loadPendingUntil = -1f; lastUpdateAt = lastEofAt = -1f;
        lastFaults = winMaxFaults = -1;
        memAtStart = default; lowFreeMb = -1; runFaults = runDiskPages = runHard = memTotalMb = 0;
        worstHard = -1; worstHardWhere = null; hardWindows = diskWindows = memWindows = 0;
        lock (winDirty) { winDirty.Clear(); runDirty.Clear(); }
        winStart = -1f;
        foreach (var s in Sinks) { s.Calls = s.Ticks = s.WinCalls = s.WinTicks = 0; }
        foreach (var s in SubSinks) { s.Calls = s.Ticks = s.WinCalls = s.WinTicks = 0; }
    }
    /// <summary>
    /// Per-frame entry point. It tracks scene changes, drops the stage-load frame, adds the frame
    /// to the open window, logs big hitches, and closes and reopens the window every WindowSeconds.
    /// </summary>
    internal static void Frame(float dtSeconds)
        {
            if (!Running) return;
            float now = Now();
            // Faults for this frame, before anything else the poll itself might touch.
            long faults = -1;
            // A failed read leaves -1, which makes this frame's fault count unknown and breaks the
            // chain for the next frame too.
            try { faults = FaultCount(); } catch { }
            // The uint subtraction handles counter wraparound. For example, a last value of
            // 4294967290 and a current value of 5 give 11 faults.
            long frameFaults = faults >= 0 && lastFaults >= 0 ? unchecked((long)((uint)faults - (uint)lastFaults)) : -1;
            lastFaults = faults;
            string scene = null;
            try { scene = Scene(); } catch { }
            // The first frame with a readable scene also counts as a change, because ResetRun
            // cleared lastScene.
            if (scene != lastScene)
            {
                // A new scene: its first seconds are stage assets loading.
                lastScene = scene;
                ignoreUntil = now + StageLoadGraceSeconds;
                // The drop check below stays armed for 20 s after the scene change, which is
                // longer than the 6 s grace period.
                loadPendingUntil = now + 20f;
            }
            // The frame that opens a window is not measured.
            if (winStart < 0f) { OpenWindow(now); return; }

            float ms = dtSeconds * 1000f;
            // Only the first frame over a second within 20 s of a scene change is dropped, because
            // clearing loadPendingUntil disarms the check. Dropped frames are not counted in the
            // window.
            // Its update time is cleared too, so its end of frame adds nothing to update->eof.
            if (ms > 1000f && now < loadPendingUntil) { loadPendingUntil = -1f; lastUpdateAt = -1f; return; } // a frame over a second right after a scene change is the stage load
            float rt = Realtime();
            // The gap from the previous end of frame to this update. It is skipped during grace
            // and when either stamp is missing, for example just after a dropped load frame.
            if (now >= ignoreUntil && lastEofAt >= 0f && lastUpdateAt >= 0f && rt >= lastEofAt)
                winEofToUpd += (rt - lastEofAt) * 1000d;
            lastUpdateAt = rt;
            if (now >= ignoreUntil)
            {
                winFrames++;
                winSum += ms;
                // Keeps the page faults of the window's slowest frame for MemorySegment.
                if (ms > winMax) { winMax = ms; winMaxFaults = frameFaults; }
                if (ms > HitchMs) winOver++;
                var ft = FrameTimes();
                if (ft.Ok) { winCpu += ft.CpuMs; winGpu += ft.GpuMs; winTimed++; }
                // Logged at once, spaced at least BigHitchEverySeconds apart, with the live counts
                // and free RAM at that moment.
                if (ms > BigHitchMs && now - lastBigHitch >= BigHitchEverySeconds)
                {
                    lastBigHitch = now;
                    var m = SafeMemory();
                    CompatShieldPatcher.Log.LogInfo($"Lag: {ms:0} ms frame in {scene} ({RunClock()}); {Fmt(Counts())}" +
                        (frameFaults >= 0 ? $"; game page faults in this frame {frameFaults}" : "") +
                        (m.Ok ? $"; RAM {Gb(m.FreeMb)} of {Gb(m.TotalMb)} GB free" : ""));
                }
            }
            // A window also closes during grace. CloseWindow returns null when nothing was
            // measured.
            if (now - winStart >= WindowSeconds)
            {
                string line = CloseWindow(scene, out bool laggy);
                if (line != null) { if (laggy) CompatShieldPatcher.Log.LogInfo(line); else CompatShieldPatcher.Log.LogDebug(line); }
                OpenWindow(now);
            }
        }
        /// <summary>
        /// Adds the span from this frame's Frame call to now, under the same grace and open-window
        /// conditions. It then stamps the time for the next eof-to-update gap.
        /// </summary>
        internal static void EndOfFrame()
        {
            if (!Running) return;
            float rt = Realtime();
            if (lastUpdateAt >= 0f && rt >= lastUpdateAt && winStart >= 0f && Now() >= ignoreUntil)
            { winUpdToEof += (rt - lastUpdateAt) * 1000d; winPhased++; }
            lastEofAt = rt;
        }
        /// <summary>
        /// Counts fixed steps inside a window outside grace. CloseWindow uses the count to detect
        /// pauses.
        /// </summary>
        internal static void FixedStep()
        {
            if (Running && winStart >= 0f && Now() >= ignoreUntil) winFixed++;
        }
        /// <summary>
        /// Resets every window counter and takes fresh memory and gen-0 baselines. Sink window
        /// counters are zeroed here, after CloseWindow has already added them to the run totals.
        /// </summary>
        private static void OpenWindow(float now)
        {
            winStart = now; winSum = winMax = 0f; winTimed = winFixed = winOver = winFrames = 0; winCpu = winGpu = 0;
            winUpdToEof = winEofToUpd = 0; winPhased = 0;
            lock (winDirty) { winDirty.Clear(); }
            winMaxFaults = -1;
            memAtStart = SafeMemory();
            gen0AtStart = Gen0();
            foreach (var s in Sinks) { s.WinCalls = 0; s.WinTicks = 0; }
            foreach (var s in SubSinks) { s.WinCalls = 0; s.WinTicks = 0; }
        }

    // A laggy one counts toward the run-end summary as laggy (under LagFps fps or hit a hitch-level frame), and logs at Info instead of Debug.
    internal static string CloseWindow(string scene, out bool laggy)
        {
            laggy = false;
            // A window spent entirely in grace, or whose only frames were dropped, returns null
            // and adds nothing.
            if (winFrames == 0 || winSum <= 0f) return null;
            // For example, 500 frames summing 10000 ms gives 50 fps.
            float fps = winFrames * 1000f / winSum;
            // No fixed steps over many frames: the game is paused, which never counts as laggy.
            bool paused = winFixed == 0 && winFrames >= 30;
            laggy = !paused && (fps < LagFps || winOver > 0);
            windows++; if (laggy) lagWindows++;
            fpsSum += fps;
            var l = Counts();
            if (l.Monsters > peakMonsters) peakMonsters = l.Monsters;
            string clock = RunClock();
            // Only the worst frame of a window competes for the run's worst, together with the
            // scene, clock and counts at window close.
            if (winMax > worstMs)
            { worstMs = winMax; worstWhere = scene + " (" + clock + "), " + Fmt(l); }
            // Collections since OpenWindow, from the baseline taken there.
            int gen0 = Gen0() - gen0AtStart;
            // Formatted from the window counters before they are added to Calls and Ticks.
            string paths = string.Join(", ", Sinks.Select(s => s.Name + " " + s.WinCalls + "x " + TicksToMs(s.WinTicks).ToString("0") + " ms"));
            foreach (var s in Sinks) { s.Calls += s.WinCalls; s.Ticks += s.WinTicks; }
            // The three busiest per-frame subscribers of this window.
            var subs = SubSinks.Where(s => s.WinTicks > 0).OrderByDescending(s => s.WinTicks)
                .Take(3).Select(s => s.Name + " " + TicksToMs(s.WinTicks).ToString("0") + " ms").ToList();
            foreach (var s in SubSinks) { s.Calls += s.WinCalls; s.Ticks += s.WinTicks; }
            string subTop = subs.Count > 0 ? " | per-frame top: " + string.Join(", ", subs) : "";
            // Both averages use winPhased as the divisor. For example, 12000 ms over 600 spans
            // prints 20 ms.
            string phases = winPhased > 0
                ? $" | phases: update->eof {winUpdToEof / winPhased:0} ms, eof->update {winEofToUpd / winPhased:0} ms" : "";
            // Top five labels of this window. The run-long counts keep building up in runDirty.
            string dirty = winDirty.Count > 0 ? " | stats dirtied by: " + TopDirty(winDirty, 5) : "";
            string projs = "";
            // The projectile names are enumerated only when at least 20 projectiles are alive.
            if (l.Projectiles >= 20)
            {
                try
                {
                    string top4 = TopNames(ProjectileNames(), 4);
                    if (top4.Length > 0) projs = " | projectiles top: " + top4;
                }
                catch { }
            }
            string timing = winTimed > 0
                ? $" | frame cpu {winCpu / winTimed:0} ms, gpu {winGpu / winTimed:0} ms" : " | frame cpu/gpu n/a";
            // Each timed window adds its own averages once, so the run figure is an average of
            // window averages.
            if (winTimed > 0) { runCpu += winCpu / winTimed; runGpu += winGpu / winTimed; runTimed++; }
            return $"Lag: {scene} ({clock}){(paused ? " (paused)" : "")} | {fps:0} fps avg, worst frame {winMax:0} ms, {winOver} frame(s) over {HitchMs:0} ms | {Fmt(l)}" +
                (paths.Length > 0 ? " | " + paths : "") +
                $" | GC {gen0} collection(s), heap {Heap() >> 20} MB" + timing +
                $" | fixed steps {winFixed} ({winFixed / (float)winFrames:0.0}/frame)" + phases + dirty + projs + subTop +
                MemorySegment(scene, clock);
        }

        /// <summary>
        /// A failed read returns default, whose Ok is false, so callers print nothing for memory.
        /// </summary>
        private static Mem SafeMemory() { try { return Memory(); } catch { return default; } }
        /// <summary>
        /// Converts MB to GB with one decimal; for example, 1536 gives "1.5".
        /// </summary>
        private static string Gb(long mb) { return (mb / 1024.0).ToString("0.0"); }
        private static string OrNa(long v) { return v >= 0 ? v.ToString() : "n/a"; }
    /// <summary>
    /// Logs any problem MemReader reports, then gives the memory part of the line as differences
    /// from the window-start snapshot. It also updates the run memory totals.
    /// </summary>
    private static string MemorySegment(string scene, string clock)
        {
            var now = SafeMemory();
            string diag = MemReader.TakeProblem();
            if (diag != null) CompatShieldPatcher.Log.LogInfo("Lag tracer: " + diag);
            if (!now.Ok) return "";
            // The uint difference wraps in the default unchecked context. For example, a start of
            // 4294967000 and a current value of 200 give 496.
            long faults = memAtStart.Ok ? now.Faults - memAtStart.Faults : -1;
            long hard = memAtStart.HardOk && now.HardOk ? now.Hard - memAtStart.Hard : -1;
            long disk = memAtStart.DiskOk && now.DiskOk ? now.DiskPages - memAtStart.DiskPages : -1;
            memWindows++;
            // Keeps the lowest free RAM seen in any window.
            if (lowFreeMb < 0 || now.FreeMb < lowFreeMb) lowFreeMb = now.FreeMb;
            memTotalMb = now.TotalMb;
            if (faults >= 0) runFaults += faults;
            if (disk >= 0) { runDiskPages += disk; diskWindows++; }
            if (hard >= 0)
            {
                runHard += hard; hardWindows++;
                if (hard > worstHard) { worstHard = hard; worstHardWhere = scene + " (" + clock + ")"; }
            }
            return " | RAM: " + Gb(now.FreeMb) + " of " + Gb(now.TotalMb) + " GB free, game " +
                Gb(now.GamePrivateMb) + " GB with " + Gb(now.GameMb) + " GB of it in RAM" +
                " | page faults: game " + OrNa(faults) + (winMaxFaults >= 0 ? $" ({winMaxFaults} in the worst frame)" : "") +
                ", " + OrNa(hard) + " from disk; whole PC read " + OrNa(disk) + " pages from disk";
        }
    /// <summary>
    /// Returns the end-of-run lines. The first line always appears, and each later line appears
    /// only when it has data.
    /// </summary>
    internal static List<string> Summary()
        {
            var lines = new List<string>();
            if (windows == 0) { lines.Add("Lag summary: no full window measured this run"); return lines; }
            // Ordered by total ticks. The hot path is printed only if it was called at least once.
            var worst = Sinks.OrderByDescending(s => s.Ticks).FirstOrDefault();
            lines.Add($"Lag summary: {windows} window(s) of {WindowSeconds:0} s, {lagWindows} laggy (under {LagFps:0} fps or a frame over {HitchMs:0} ms); " +
                $"{fpsSum / windows:0} fps average; worst frame {worstMs:0} ms at {worstWhere}; peak monsters {peakMonsters}" +
                (worst != null && worst.Calls > 0 ? $"; busiest hot path {worst.Name}: {TicksToMs(worst.Ticks) / 1000d:0.0} s in {worst.Calls} calls" : "") +
                (runTimed > 0 ? $"; frame cpu {runCpu / runTimed:0} ms / gpu {runGpu / runTimed:0} ms average" : ""));
            // Up to six hot paths with calls, in seconds. For example, 25000000 ticks at a
            // frequency of 10000000 is 2.5 s.
            var by = Sinks.Where(s => s.Calls > 0).OrderByDescending(s => s.Ticks).Take(6)
                .Select(s => s.Name + " " + (TicksToMs(s.Ticks) / 1000d).ToString("0.0") + " s");
            if (by.Any()) lines.Add("Lag summary: time by path over the run: " + string.Join(", ", by) +
                $" (of {windows * WindowSeconds:0} s measured)");
            // Up to eight subscribers with any measured time, busiest first.
            var bySub = SubSinks.Where(s => s.Ticks > 0).OrderByDescending(s => s.Ticks).Take(8)
                .Select(s => s.Name + " " + (TicksToMs(s.Ticks) / 1000d).ToString("0.0") + " s");
            if (bySub.Any()) lines.Add("Lag summary: mods' per-frame work over the run: " + string.Join(", ", bySub));
            if (runDirty.Count > 0) lines.Add("Lag summary: stats dirtied by (sampled, over the run): " + TopDirty(runDirty, 8));
            if (memWindows > 0)
            {
                lines.Add($"Lag summary: memory: free RAM fell to {Gb(lowFreeMb)} of {Gb(memTotalMb)} GB; game page faults {runFaults} in the measured windows, " +
                    (hardWindows > 0 ? $"{runHard} of them read from disk (most in one window: {worstHard} at {worstHardWhere})" : "read from disk n/a") +
                    (diskWindows > 0 ? $"; whole PC read {runDiskPages} pages from disk" : ""));
            }
            return lines;
        }
        /// <summary>
        /// For example, 25000000 ticks at a Stopwatch frequency of 10000000 gives 2500 ms.
        /// </summary>
        internal static double TicksToMs(long ticks) { return ticks * 1000.0 / Stopwatch.Frequency; }
        private static string Fmt(Live l)
        {
            return "monsters " + N(l.Monsters) + ", bodies " + N(l.Bodies) + ", projectiles " + N(l.Projectiles);
        }
        private static string N(int v) { return v >= 0 ? v.ToString() : "?"; }

        // "name count" for the most frequent names, ties by name.
        internal static string TopNames(IEnumerable<string> names, int take)
        {
            var counts = new Dictionary<string, int>();
            foreach (var n in names) counts[n] = counts.TryGetValue(n, out var c) ? c + 1 : 1;
            return string.Join(", ", counts
                .OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal)
                .Take(take).Select(kv => $"{kv.Key} {kv.Value}"));
        }
        // The counts come from the game's own lists, resolved once by reflection.
        private static void BuildCounts()
        {
            // Set before trying, so a failure is not retried on later calls.
            countsReady = true;
            try
            {
                var asm = Type.GetType("RoR2.Run, RoR2").Assembly;
                var teamIndex = asm.GetType("RoR2.TeamIndex");
                var getTeamMembers = asm.GetType("RoR2.TeamComponent")
                    .GetMethod("GetTeamMembers", BindingFlags.Static | BindingFlags.Public, null, new[] { teamIndex }, null);
                // Monster team plus the Lunar and Void teams
                var enemyTeams = new[] { "Monster", "Lunar", "Void" }.Select(n => new[] { Enum.Parse(teamIndex, n) }).ToArray();
                // Team member lists that are not collections add 0 to the sum.
                monsters = () => enemyTeams.Sum(a => (getTeamMembers.Invoke(null, a) as System.Collections.ICollection)?.Count ?? 0);
                var instancesField = asm.GetType("RoR2.CharacterBody")
                    .GetField("readOnlyInstancesList", BindingFlags.Static | BindingFlags.Public);
                // The static read-only list of all bodies; -1 if it is not a collection.
                bodies = () => (instancesField.GetValue(null) as System.Collections.ICollection)?.Count ?? -1;
                var pctrl = asm.GetType("RoR2.Projectile.ProjectileController");
                // The generic tracker method is closed over the projectile controller type, giving
                // its live instance list.
                var getList = asm.GetType("RoR2.InstanceTracker")
                    .GetMethod("GetInstancesList", BindingFlags.Static | BindingFlags.Public).MakeGenericMethod(pctrl);
                projectiles = () => (getList.Invoke(null, null) as System.Collections.ICollection)?.Count ?? -1;
                projectileList = () => getList.Invoke(null, null) as System.Collections.IEnumerable;
            }
            catch (Exception e) { projectiles = bodies = monsters = null; CompatShieldPatcher.Log.LogWarning("Lag tracer: live-object counts unavailable (game updated?): " + e.Message); }
        }

        // Live projectiles by prefab name, with the "(Clone)" instance suffix off.
        private static IEnumerable<string> DefaultProjectileNames()
        {
            if (!countsReady) BuildCounts();
            var list = projectileList?.Invoke();
            if (list == null) yield break;
            foreach (var o in list)
            {
                var name = (o as UnityEngine.Object)?.name;
                if (name == null) continue;
                // Removes the 7 characters of "(Clone)".
                if (name.EndsWith("(Clone)")) name = name.Substring(0, name.Length - 7);
                yield return name;
            }
        }

        /// <summary>
        /// Starts every count at -1. If a reader throws partway through, the counts already read
        /// are kept and the rest stay -1.
        /// </summary>
        private static Live DefaultCounts()
        {
            if (!countsReady) BuildCounts();
            var l = new Live { Monsters = -1, Bodies = -1, Projectiles = -1 };
            if (monsters == null) return l; // the counting API didn't resolve
            try { l.Monsters = monsters(); l.Bodies = bodies(); l.Projectiles = projectiles(); }
            catch { }
            return l;
        }
        /// <summary>
        /// Captures and reads the latest frame's CPU and GPU times. When no sample is ready, it
        /// returns Ok false for that frame only.
        /// </summary>
        private static FrameSample SampleFrameTiming()
        {
            try // unsupported timing switches itself off for the rest of the session
            {
                FrameTimingManager.CaptureFrameTimings();
                // Zero timings returned means no sample yet, so the frame is not counted in
                // winTimed.
                if (FrameTimingManager.GetLatestTimings(1, frameTimingBuffer) == 0) return default;
                return new FrameSample { Ok = true, CpuMs = frameTimingBuffer[0].cpuFrameTime, GpuMs = frameTimingBuffer[0].gpuFrameTime };
            }
            catch { FrameTimes = () => default; return default; }
        }

        // The members are resolved once, the value is read at log time so a new
        // Run instance is picked up.
        private static PropertyInfo runInstance;
        /// <summary>
        /// The Run instance method that gives elapsed run seconds, resolved once.
        /// </summary>
        private static MethodInfo runStopwatch;
        private static FieldInfo stageClearCount;
        /// <summary>
        /// Set before resolving, so a failed lookup is not retried.
        /// </summary>
        private static bool runReady;
        /// <summary>"stage 2 t=3:21", the run clock and stage for the line.</summary>
        private static string DefaultRunClock()
        {
            try
            {
                if (!runReady)
                {
                    runReady = true;
                    var run = Type.GetType("RoR2.Run, RoR2");
                    runInstance = run?.GetProperty("instance", BindingFlags.Public | BindingFlags.Static);
                    runStopwatch = run?.GetMethod("GetRunStopwatch", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                    stageClearCount = run?.GetField("stageClearCount", BindingFlags.Instance | BindingFlags.Public);
                }
                var r = runInstance?.GetValue(null);
                if (r == null || runStopwatch == null) return "no run";
                // Elapsed run time in seconds, read from the current Run instance on every call.
                float t = (float)runStopwatch.Invoke(r, null);
                // Stage is the number of cleared stages plus one; it is 0 when the field did not
                // resolve.
                int stage = stageClearCount != null ? (int)stageClearCount.GetValue(r) + 1 : 0;
                // For example, t = 201.5 gives "3:21", because 201 s is 3 minutes and 21 seconds.
                return $"stage {stage} t={(int)(t / 60)}:{(int)(t % 60):00}";
            }
            catch { return "no run"; }
        }
    }
}
