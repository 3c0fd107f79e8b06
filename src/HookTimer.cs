/*
 * Times other mods' code on a set of busy game methods and writes the results to the log. Apply
 * subscribes to run start and run end. Each run start, and each stage change after it, runs a pass
 * that puts the Enter/Exit Harmony pair on game methods, mod hooks, patches and event handlers.
 * That pair feeds Open and Close, which keep a stack of per-level child time on the main thread
 * and add each call's own time to its Entry. OnFrame, OnStageStart and OnRunDestroy turn the
 * counts into stage-part and whole-run reports, with the calibrated timer cost subtracted by Net.
 * All state is static and touched only from the game's main thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using HarmonyLib;
using MonoMod.RuntimeDetour;

namespace CompatShield
{
    // Measures, for this session, how long other mods' hooks and patches take.
    //
    // A fixed list of busy game methods is timed. So are the mod hooks seen being added
    // to them, their Harmony prefixes, postfixes and finalizers, and the handlers of a
    // few game events. Each of these gets a Harmony prefix and postfix from the timer.
    //
    // A timed method does not count the calls it makes into other timed methods, so
    // every number is that one method's own code. The cost of the timer itself is
    // measured once, in a loop of calls to a method nobody hooks, and taken out of the
    // numbers. The first call of each timed method is counted separately and left out
    // of the per-call numbers.
    public static class HookTimer
    {
        /// <summary>
        /// Only mod hooks, patches and handlers are refused once byMethod holds this many methods.
        /// Game methods are still added past the cap.
        /// </summary>
        internal const int MaxTimed = 1000;
        internal const int MaxDepth = 128;       // deeper than any real hook chain; deeper calls aren't timed
        /// <summary>
        /// Once a pass's stopwatch passes this many milliseconds, no more non-game methods are
        /// added in that pass. Because they are not marked refused, a later pass picks them up.
        /// </summary>
        internal const double PassBudgetMs = 10000;
        /// <summary>
        /// OnFrame compares this with the seconds since stageStart on every 64th frame. When it is
        /// reached, a stage part is reported and the stage counters start again.
        /// </summary>
        internal const double ReportEverySeconds = 300;
        /// <summary>
        /// Mod name given to every "game" entry, so the own time of all game methods forms a single
        /// line in the mod ranking.
        /// </summary>
        internal const string GameBucket = "(game code and IL hooks)";

        /// <summary>
        /// Owner id for the timer's patches. PatchMethods skips patches with this owner, so the
        /// timer never times itself, and Unpatch removes only the timer's patches.
        /// </summary>
        private const string HarmonyId = "local.compatshield.hooktimer";
        /// <summary>
        /// Reason WhyNot gives for the timer's own types. Time refuses these methods silently,
        /// without adding to skipCount or logging them.
        /// </summary>
        private const string Own = "part of the timers";

        /// <summary>
        /// Runs once per session, because hooked is set before any check, so a failure is never
        /// retried. Without HookTimerCapture it returns without a log line. A missing run event
        /// throws into the catch and is logged as a warning.
        /// </summary>
        public static void Apply()
        {
            if (hooked) return;
            hooked = true;
            if (!HookTimerCapture.Installed)
            {
                return;
            }
            try
            {
                Type run = Type.GetType("RoR2.Run, RoR2");
                // Each pair is a RoR2.Run event name and the name of the private static handler in
                // this class that gets added to it.
                foreach (string[] ev in new[] { new[] { "onRunStartGlobal", "OnRunStart" }, new[] { "onRunDestroyGlobal", "OnRunDestroy" } })
                {
                    var e = run?.GetEvent(ev[0], BindingFlags.Static | BindingFlags.Public);
                    if (e == null) throw new MissingMemberException("RoR2.Run." + ev[0] + " not found");
                    // CreateDelegate binds the handler to the event's own delegate type. It throws
                    // if the signature doesn't fit, and the catch below then handles it.
                    e.AddEventHandler(null, Delegate.CreateDelegate(e.EventHandlerType, typeof(HookTimer).GetMethod(ev[1], BindingFlags.Static | BindingFlags.NonPublic)));
                }
                // With the constants above this reads as every 5 minutes and a pause of about 10
                // seconds.
                CompatShieldPatcher.Log.LogInfo("Hook timer: from the first run start, times each mod's hooks, patches and event handlers on " +
                                                HookTimerCapture.Paths.Length + " busy game methods " +
                                                "and logs the slowest mods and hooks every " + ReportEverySeconds / 60 +
                                                " minutes, at each stage change and at run end. Log only; expect a pause of about " +
                                                PassBudgetMs / 1000 + " seconds at the first run start and a shorter one at the next stage");
            }
            catch (Exception ex)
            {
                CompatShieldPatcher.Log.LogWarning("Hook timer: can't watch runs, not applied: " + ex.Message);
            }
        }

        /// <summary>
        /// True only between a successful OnRunStart and the next run end or stop. Open, OnFrame
        /// and OnStageStart do nothing while it is false. Calibrate sets it for a moment and then
        /// restores it.
        /// </summary>
        internal static bool Running;

        /// <summary>
        /// Only calls on this thread are timed. It stays at -1 until the first run start, so before
        /// then no thread matches, because managed thread ids are positive.
        /// </summary>
        private static int mainThread = -1;
        private static bool hooked;
        /// <summary>
        /// The frame and stage events are subscribed once per session. The flag is set only after
        /// SubscribeTicks returns, so if it throws, the next run start tries again.
        /// </summary>
        private static bool ticking;
        /// <summary>
        /// Set before Calibrate runs, so a failed calibration is never retried. overheadNs then
        /// stays -1 and both cost fields stay 0, so Net subtracts nothing.
        /// </summary>
        private static bool calibrated;
        private static bool overBudget;
        /// <summary>
        /// Once set it stays set for the session. The summary then says that the rest of the
        /// methods are not timed.
        /// </summary>
        private static bool capHit;
        /// <summary>
        /// The first pass always logs its summary. Later passes log only when they added methods.
        /// </summary>
        private static bool saidStart;
        private static bool stopped;     // adding the timer left a method broken; the timer stays off for the session
        /// <summary>
        /// A value of -1 means not measured. Report then leaves out the note about the timer's own
        /// cost.
        /// </summary>
        private static double overheadNs = -1;
        /// <summary>
        /// Number of timed calls open on the main thread, and the index of the next free slot in
        /// childTicks and childCalls. OnFrame puts it back to 0 every frame, so a level whose
        /// postfix never ran doesn't carry into later frames.
        /// </summary>
        private static int depth;
        private static readonly long[] childTicks = new long[MaxDepth];   // time taken by the calls made since each level opened
        private static readonly int[] childCalls = new int[MaxDepth];     // timed calls made since each level opened
        /// <summary>
        /// Only every 64th value leads to a check on the report interval.
        /// </summary>
        private static int frames;
        private static long misses;       // timed calls whose method isn't in byMethod
        /// <summary>
        /// skipCount and failCount cover the whole session. Only ResetForTest clears them.
        /// </summary>
        private static int skipCount;
        private static int failCount;
        /// <summary>
        /// Keyed by the method returned by Canon, so one method reached through several reflection
        /// objects maps to a single Entry. Calibrate adds the probe here for a moment but never
        /// adds it to entries.
        /// </summary>
        private static readonly Dictionary<MethodBase, Entry> byMethod = new Dictionary<MethodBase, Entry>();
        /// <summary>
        /// The same Entry objects as byMethod, in the order they were added. Resets and reports go
        /// through this list.
        /// </summary>
        private static readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Methods that WhyNot rejected or that failed to take the patch. They are never tried
        /// again in later passes.
        /// </summary>
        private static readonly HashSet<MethodBase> refused = new HashSet<MethodBase>();
        /// <summary>
        /// Maps a game method's short path to the sorted names of the assemblies that put IL hooks
        /// or transpilers on it. It grows over passes and is only shown in the whole-run report.
        /// </summary>
        private static readonly Dictionary<string, SortedSet<string>> ilOwners = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
        /// <summary>
        /// An assembly matches on its exact name or on that name followed by a dot. So "System"
        /// matches "System.Core" but not "SystemX".
        /// </summary>
        private static readonly string[] Framework = { "0Harmony", "MonoMod", "Mono.Cecil", "BepInEx", "mscorlib", "netstandard", "System", "UnityEngine", "Unity" };
        private static Harmony harmony;
        /// <summary>
        /// All of these are Stopwatch timestamps or tick counts. The first-call fields hold the
        /// time of each method's first timed call, which is kept out of the per-method counts.
        /// </summary>
        private static long runStart, stageStart, firstCalls, firstTicks, stageFirstCalls, stageFirstTicks;
        /// <summary>
        /// insideTicks is the part of the cost that lands inside a timed call's own number.
        /// outsideTicks is the rest, which lands in the caller's own number.
        /// </summary>
        private static double insideTicks, outsideTicks;    // one timing's own cost, measured in this runtime
        /// <summary>
        /// Counts the reports made for the current stage. The title uses it to number parts once a
        /// stage is reported more than once.
        /// </summary>
        private static int stagePart;
        private static string stageName = "?";

        /// <summary>
        /// SafeScene calls this. A throw or a null result gives "?" as the stage name.
        /// </summary>
        internal static Func<string> Scene = () => LagTracer.Scene();

        // The game events that other mods listen to; their handler lists are read for the timings.
        internal static readonly string[][] Events =
        {
            new[] { "R2API.RecalculateStats", "R2API.RecalculateStatsAPI", "_getStatCoefficients", "RecalculateStatsAPI.GetStatCoefficients" },
            new[] { "RoR2", "RoR2.GlobalEventManager", "onServerDamageDealt", "GlobalEventManager.onServerDamageDealt" },
            new[] { "RoR2", "RoR2.GlobalEventManager", "onDeathProcServer", "GlobalEventManager.onDeathProcServer (onCharacterDeathGlobal)" },
            new[] { "RoR2", "RoR2.GlobalEventManager", "onCharacterDeathServer", "GlobalEventManager.onCharacterDeathServer" },
            new[] { "RoR2", "RoR2.CharacterBody", "onBodyInventoryChangedGlobal", "CharacterBody.onBodyInventoryChangedGlobal" },
            new[] { "RoR2", "RoR2.Inventory", "onInventoryChangedGlobal", "Inventory.onInventoryChangedGlobal" },
            new[] { "RoR2", "RoR2.HealthComponent", "onCharacterHealServer", "HealthComponent.onCharacterHealServer" },
        };

        // ---- installation ---------------------------------------------------

        public struct Mark { public long Start; public int Depth; }

        // Watches the start and end of every run, and the per-frame counter.

        private static void OnRunStart(object run)
        {
            try
            {
                // Running stays false during the pass and calibration, so methods patched here are
                // not timed while that work runs.
                Running = false;
                if (stopped) return;
                // The thread that raises run start becomes the only one whose calls are timed.
                mainThread = Thread.CurrentThread.ManagedThreadId;
                if (harmony == null) harmony = new Harmony(HarmonyId);
                if (!ticking)
                {
                    SubscribeTicks();
                    ticking = true;
                }
                // The first pass patches everything found so far. If a method lost its mod
                // changes, stopped is set and the run stays untimed.
                Pass("the run start");
                if (stopped) return;
                if (!calibrated)
                {
                    calibrated = true;
                    overheadNs = Calibrate();
                    if (overheadNs >= 0)
                    {
                        CompatShieldPatcher.Log.LogInfo($"Hook timer: each timed call costs about {overheadNs:0} ns; " +
                                                        "that is taken out of the numbers in the reports");
                    }
                }
                // Counts are cleared after the pass and calibration, so their pause and anything
                // left from an earlier run is not counted in this run.
                ResetRun();
                stageName = "before the first stage";
                Running = true;
            }
            catch (Exception ex)
            {
                Running = false;
                CompatShieldPatcher.Log.LogWarning("Hook timer: couldn't start for this run: " + ex.Message);
            }
        }

        /// <summary>
        /// Running is cleared first so nothing is timed while the reports are built. There is no
        /// report at all if this run wasn't being timed.
        /// </summary>
        private static void OnRunDestroy(object run)
        {
            bool was = Running;
            Running = false;
            if (!was) return;
            try
            {
                // Sends out the last stage, or its last part, and clears the stage counters. The
                // whole-run counters that Report reads next are untouched.
                EmitStage(stageEnd: true);
                foreach (string line in Report("whole run", Seconds(runStart, Now()), stage: false))
                {
                    CompatShieldPatcher.Log.LogInfo(line);
                }
                if (misses > 0) CompatShieldPatcher.Log.LogDebug($"Hook timer: {misses} timed calls could not be matched to a method");
            }
            catch (Exception ex)
            {
                CompatShieldPatcher.Log.LogDebug("Hook timer: run report failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The ending stage is reported under its old name before stageName changes. stagePart goes
        /// back to 0, so the new stage's first report gets a part number only if the stage is
        /// split.
        /// </summary>
        private static void OnStageStart(object stage)
        {
            if (!Running) return;
            try
            {
                EmitStage(stageEnd: true);
                stageName = SafeScene();
                stagePart = 0;
                // New methods get timed at the next stage, without waiting out the next report interval
                long passStart = Now();
                Pass("a stage change");
                // The pass's pause is taken out of the timed calls it ran inside, as a call of theirs
                // would be, and out of the new stage's seconds.
                long took = Now() - passStart;
                if (depth > 0) childTicks[depth - 1] += took;
                stageStart += took;
            }
            catch (Exception ex)
            {
                CompatShieldPatcher.Log.LogDebug("Hook timer: stage report failed: " + ex.Message);
            }
        }

        /// <summary>
        /// depth is reset before the Running check, on every frame. The mask means (++frames &amp;
        /// 63) is 0 only on frames 64, 128, 192 and so on, so the interval check runs once every 64
        /// frames.
        /// </summary>
        private static void OnFrame()
        {
            depth = 0;
            if (!Running || (++frames & 63) != 0) return;
            try
            {
                // EmitStage moves stageStart to now, so the next part is measured from here.
                if (Seconds(stageStart, Now()) >= ReportEverySeconds)
                {
                    EmitStage(stageEnd: false);
                }
            }
            catch { /* leave the frame loop alone */ }
        }

        /// <summary>
        /// The per-frame event is required. When it is missing, the throw reaches OnRunStart's
        /// catch and ticking stays false. The stage event is optional: without it only the interval
        /// and run-end reports are made, and the failure is logged at debug level.
        /// </summary>
        private static void SubscribeTicks()
        {
            var frame = Type.GetType("RoR2.RoR2Application, RoR2")?.GetEvent("onUpdate", BindingFlags.Static | BindingFlags.Public);
            if (frame == null) throw new MissingMemberException("RoR2.RoR2Application.onUpdate not found");
            frame.AddEventHandler(null, Delegate.CreateDelegate(frame.EventHandlerType, typeof(HookTimer).GetMethod(nameof(OnFrame), BindingFlags.Static | BindingFlags.NonPublic)));
            try
            {
                var stages = Type.GetType("RoR2.Stage, RoR2")?.GetEvent("onStageStartGlobal", BindingFlags.Static | BindingFlags.Public);
                if (stages == null) throw new MissingMemberException("RoR2.Stage.onStageStartGlobal not found");
                stages.AddEventHandler(null, Delegate.CreateDelegate(stages.EventHandlerType, typeof(HookTimer).GetMethod(nameof(OnStageStart), BindingFlags.Static | BindingFlags.NonPublic)));
            }
            catch (Exception ex)
            {
                CompatShieldPatcher.Log.LogDebug("Hook timer: no report at stage changes: " + ex.Message);
            }
        }

        // ---- patched before and after every changed method -------------------

        private static void Enter(out Mark __state)
        {
            __state = Open();
            // The clock is read after the bookkeeping, so that its number doesn't cover any of the timer's own code before the reads.
            if (__state.Depth >= 0) __state.Start = Stopwatch.GetTimestamp();
        }

        private static void Exit(Mark __state, MethodBase __originalMethod)
        {
            // Both checks fail when Open declined the call, so those calls leave no trace.
            if (__state.Depth < 0 || __state.Start == 0) return;
            // The clock is read before the bookkeeping, so that its number doesn't cover any of this method's own code after the read.
            Close(__state, Stopwatch.GetTimestamp(), __originalMethod);
        }

        // The patched prefix/postfix share this work; the tests call the pair directly.
        internal static Mark Open()
        {
            var m = new Mark { Depth = -1 };
            if (!Running || Thread.CurrentThread.ManagedThreadId != mainThread) return m;
            int d = depth;
            if (d >= MaxDepth) return m;          // deeper than the stack arrays; this call's time counts toward its caller
            childTicks[d] = 0;
            childCalls[d] = 0;
            depth = d + 1;
            m.Depth = d;
            return m;
        }

        /// <summary>
        /// Works out a call's own time. Example: a call takes 1000 ticks and makes two timed calls
        /// of 300 and 200 ticks. childTicks[d] becomes 500, so self is 500 and made is 2, and the
        /// caller's level gains the full 1000 ticks and one call.
        /// </summary>
        internal static void Close(Mark mark, long now, MethodBase method)
        {
            int d = mark.Depth;
            // If d >= depth, this level was already popped, for example by OnFrame's reset, so the
            // stale mark is dropped.
            if (d < 0 || mark.Start == 0 || d >= depth) return;
            long total = now - mark.Start;
            long nested = 0;
            int made = 0;
            // The sum covers every level from d up. Levels above d left open by calls whose
            // postfix never ran are then folded into this call's nested time.
            for (int i = d; i < depth; i++)
            {
                nested += childTicks[i];
                made += childCalls[i];
            }
            long self = total - nested;
            // Guards the own-time number against going below zero when nested time exceeds the
            // measured span.
            if (self < 0) self = 0;
            // The stack is popped before the method lookup, so even an unmatched call keeps the
            // caller's counts right.
            depth = d;
            if (d > 0)
            {
                childTicks[d - 1] += total;     // the caller's count includes this time
                childCalls[d - 1]++;
            }
            if (method == null || !byMethod.TryGetValue(method, out var e))
            {
                misses++;
                return;
            }
            // The first call goes only to the first-call counters. Warm is never cleared by
            // ResetRun, so in later runs every call counts.
            if (!e.Warm)
            {
                e.Warm = true;
                firstCalls++;
                firstTicks += self;
                stageFirstCalls++;
                stageFirstTicks += self;
                return;
            }
            e.Calls++;
            e.Ticks += self;
            e.Kids += made;
            e.StageCalls++;
            e.StageTicks += self;
            e.StageKids += made;
            if (self > e.Max) e.Max = self;
            if (self > e.StageMax) e.StageMax = self;
        }

        /// <summary>
        /// Wraps a private static method of this class as a Harmony patch with the given priority.
        /// </summary>
        private static HarmonyMethod Patch(string name, int priority)
        {
            return new HarmonyMethod(typeof(HookTimer).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)) { priority = priority };
        }

        // ---- finding what to time --------------------------------------------

        // Adds the timer to everything found so far; a stage change picks up whatever mods added since.
        private static void Pass(string when)
        {
            var timer = Stopwatch.StartNew();
            int before = byMethod.Count;
            // overBudget applies to one pass only; capHit stays set once reached.
            overBudget = false;
            var work = new List<KeyValuePair<MethodBase, string>>();
            foreach (string p in HookTimerCapture.Paths)
            {
                // A path can resolve to several overloads, and all of them share the path's short
                // label.
                foreach (MethodBase m in Resolve(p)) work.Add(new KeyValuePair<MethodBase, string>(m, Short(p)));
            }
            // Pairs of a game-method path and a mod hook seen being added to it.
            var hooks = HookTimerCapture.Snapshot();
            foreach (var d in hooks) Time(d.Value, Short(d.Key), "hook", timer);
            foreach (var w in work)
            {
                foreach (MethodBase m in PatchMethods(w.Key)) Time(m, w.Value, "patch", timer);
                // IL owners are read again on every pass, so hooks added since the last pass are
                // picked up.
                NoteIlOwners(w.Key, w.Value);
            }
            foreach (string[] ev in Events)
            {
                foreach (MethodBase m in Handlers(ev)) Time(m, ev[3], "handler", timer);
            }
            foreach (var w in work) Time(w.Key, w.Value, "game", timer);
            if (stopped) return;              // don't print a positive summary for a partial set
            int added = byMethod.Count - before;
            if (added == 0 && saidStart) return;
            saidStart = true;
            // Counts entries of each kind across the whole session, not only those added in this
            // pass.
            Func<string, int> countOf = k => entries.Count(e => e.Kind == k);
            CompatShieldPatcher.Log.LogInfo($"Hook timer: timing {byMethod.Count} methods after {when} " +
                                            $"({countOf("game")} game methods, {countOf("hook")} mod hooks, {countOf("patch")} Harmony patches, " +
                                            $"{countOf("handler")} event handlers); {added} added in {timer.ElapsedMilliseconds} ms" +
                                            (hooks.Length == 0 ? "; no mod hook was seen being added, so hooks are not timed (another mod may have replaced the listener)" : "") +
                                            (skipCount > 0 ? $"; {skipCount} can't be timed (generated, generic or framework code: their time counts toward the method that calls them)" : "") +
                                            (failCount > 0 ? $"; {failCount} refused the timer and were left alone" : "") +
                                            (overBudget ? "; out of time for this pass, the rest are added at the next stage" : "") +
                                            (capHit ? $"; the limit of {MaxTimed} is reached, the rest are not timed" : ""));
        }

        /// <summary>
        /// Steps, in order: take the canonical method; if it is already timed, note the extra path;
        /// skip refused methods; ask WhyNot; apply the cap and budget to non-game kinds; patch;
        /// record the entry. clock may be null, which turns the budget check off.
        /// </summary>
        private static void Time(MethodBase raw, string path, string kind, Stopwatch clock)
        {
            MethodBase m = Canon(raw);
            if (stopped || m == null) return;
            if (byMethod.TryGetValue(m, out var e))
            {
                e.AlsoOn(path);          // many bindings resolve to one canonical method
                return;
            }
            if (refused.Contains(m)) return;
            string why = WhyNot(m);
            if (why != null)
            {
                refused.Add(m);
                if (why != Own)
                {
                    skipCount++;
                    CompatShieldPatcher.Log.LogDebug($"Hook timer: not timing {LabelOf(m)} on {path}: {why}");
                }
                return;
            }
            if (kind != "game")
            {
                // Being over the cap or the budget doesn't mark the method refused, so a later
                // pass can still add it if room is left.
                if (byMethod.Count >= MaxTimed) { capHit = true; return; }
                if (clock != null && clock.Elapsed.TotalMilliseconds > PassBudgetMs) { overBudget = true; return; }
            }
            try
            {
                // Exit at priority 0, the lowest, normally runs after the other postfixes on the
                // method, so the span covers them as well.
                harmony.Patch(m, prefix: Patch(nameof(Enter), 800), postfix: Patch(nameof(Exit), 0));
            }
            catch (Exception ex)
            {
                // Takes off whatever part of the timer got applied before the failure. The method
                // is then refused and never tried again.
                try { harmony.Unpatch(m, HarmonyPatchType.All, HarmonyId); } catch { /* already not ours */ }
                refused.Add(m);
                failCount++;
                // A failed patch that leaves IL hooks applied without their detour means the
                // method no longer runs the mods' changes. The timer then turns off for the whole
                // session.
                if (Stripped(m))
                {
                    stopped = true;
                    Running = false;
                    CompatShieldPatcher.Log.LogWarning($"Hook timer: adding the timer to {LabelOf(m)} failed, and that left " +
                                                       "the method without the changes other mods make to it. Restart " +
                                                       "the game before playing on, and set HookTimer = false if this repeats. " +
                                                       $"The timer is off for this session ({ex.GetType().Name}: {ex.Message})");
                }
                else
                {
                    CompatShieldPatcher.Log.LogDebug($"Hook timer: {LabelOf(m)} refused the timer: {ex.GetType().Name}: {ex.Message}");
                }
                return;
            }
            // Game entries are grouped under GameBucket. Mod entries are grouped under the
            // assembly that declares the method.
            var entry = new Entry(LabelOf(m), kind == "game" ? GameBucket : ModOf(m), path, kind);
            byMethod[m] = entry;
            entries.Add(entry);
        }

        // Why a method can't take the timer, or null if it can.
        internal static string WhyNot(MethodBase m)
        {
            if (m == null) return "no method";
            // Only a MethodInfo gets through, so every constructor is declined.
            if (!(m is MethodInfo)) return "a constructor";
            Type type = m.DeclaringType;
            // Looks at the type name of the reflection object itself, so runtime-built method
            // objects are caught even when they have a declaring type.
            if (type == null || m.GetType().Name.IndexOf("Dynamic", StringComparison.Ordinal) >= 0) return "generated at run time";
            string asm = type.Assembly.GetName().Name ?? "";
            if (type.Assembly == typeof(HookTimer).Assembly &&
                (type.Name.StartsWith("HookTimer", StringComparison.Ordinal) || type.Name.StartsWith("LagTracer", StringComparison.Ordinal)))
            {
                return Own;
            }
            // Dynamic assemblies, and assemblies or types whose names begin with these prefixes,
            // are treated as code generated at run time.
            if (type.Assembly.IsDynamic || asm.StartsWith("DMDASM", StringComparison.Ordinal) || type.Name.StartsWith("DMD<", StringComparison.Ordinal))
            {
                return "generated at run time";
            }
            foreach (string f in Framework)
            {
                if (asm == f || asm.StartsWith(f + ".", StringComparison.Ordinal)) return "framework code";
            }
            if (m.IsAbstract) return "abstract";
            if (m.IsGenericMethod || m.ContainsGenericParameters || type.IsGenericType) return "generic";
            // CodeTypeMask catches every code type other than IL. Together with InternalCall and
            // P/Invoke, these are methods whose code lies outside managed IL.
            if ((m.MethodImplementationFlags & (MethodImplAttributes.CodeTypeMask | MethodImplAttributes.InternalCall)) != 0 ||
                (m.Attributes & MethodAttributes.PinvokeImpl) != 0)
            {
                return "no managed body";
            }
            try
            {
                // The body is read last because that is the costliest check. A throw while reading
                // it is reported separately.
                if (m.GetMethodBody() == null) return "no managed body";
            }
            catch
            {
                return "unreadable body";
            }
            return null;
        }

        /// <summary>
        /// GetMethodFromHandle with the declaring type's handle gives the method as seen from its
        /// own type. Reflection objects reached through a derived type then become equal and share
        /// one byMethod key. Methods of generic types and runtime-built methods are returned
        /// unchanged, as is the input when anything throws.
        /// </summary>
        internal static MethodBase Canon(MethodBase m)
        {
            try
            {
                if (m != null && m.DeclaringType != null && !m.DeclaringType.IsGenericType && !m.GetType().Name.Contains("Dynamic"))
                {
                    return MethodBase.GetMethodFromHandle(m.MethodHandle, m.DeclaringType.TypeHandle) ?? m;
                }
            }
            catch { /* keep the method as given */ }
            return m;
        }

        /// <summary>
        /// The key must contain "::". The part before it is a full type name looked up only in the
        /// assembly named RoR2. The result is every declared method with that name, static or
        /// instance, of any visibility.
        /// </summary>
        private static IEnumerable<MethodBase> Resolve(string key)
        {
            int sep = key.IndexOf("::", StringComparison.Ordinal);
            Type type = FindType("RoR2", key.Substring(0, sep));
            if (type == null) return Enumerable.Empty<MethodBase>();
            string name = key.Substring(sep + 2);
            return type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)
                       .Where(m => m.Name == name)
                       .Cast<MethodBase>()
                       .ToList();
        }

        /// <summary>
        /// Returns the type from the first loaded assembly whose simple name equals asm and which
        /// defines it, or null if there is none.
        /// </summary>
        private static Type FindType(string asm, string type)
        {
            try
            {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (a.GetName().Name != asm) continue;
                    Type t = a.GetType(type);
                    if (t != null) return t;
                }
            }
            catch { /* not loaded */ }
            return null;
        }

        /// <summary>
        /// Keeps the last part of the type name. For example, "A.B.C::M" becomes "C.M".
        /// </summary>
        internal static string Short(string key)
        {
            int sep = key.IndexOf("::", StringComparison.Ordinal);
            string type = key.Substring(0, sep);
            return type.Substring(type.LastIndexOf('.') + 1) + "." + key.Substring(sep + 2);
        }

        // The other owners' prefixes, postfixes and finalizers on a game method.
        private static IEnumerable<MethodBase> PatchMethods(MethodBase original)
        {
            var list = new List<MethodBase>();
            try
            {
                Patches info = Harmony.GetPatchInfo(original);
                if (info == null) return list;
                foreach (HarmonyLib.Patch p in info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers))
                {
                    if (p != null && p.owner != HarmonyId && p.PatchMethod != null) list.Add(p.PatchMethod);
                }
            }
            catch { /* no patches to read */ }
            return list;
        }

        // The listeners of one game event that don't belong to the game itself.
        internal static List<MethodBase> Handlers(string[] ev)
        {
            var list = new List<MethodBase>();
            try
            {
                Type type = FindType(ev[0], ev[1]);
                FieldInfo field = type?.GetField(ev[2], BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)
                                  ?? type?.GetField("_" + ev[2], BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                if (!(field?.GetValue(null) is Delegate handlers)) return list;
                foreach (Delegate h in handlers.GetInvocationList())
                {
                    MethodInfo m = h?.Method;
                    if (m?.DeclaringType != null && m.DeclaringType.Assembly.GetName().Name != "RoR2") list.Add(m);
                }
            }
            catch { /* event not there */ }
            return list;
        }

        // Who changes a game method's body: the mods behind its IL hooks and its Harmony transpilers.
        private static void NoteIlOwners(MethodBase original, string path)
        {
            try
            {
                // Reads a private static field of MonoMod's ILHook by reflection. Its per-method
                // entries hold a Chain of ILHook objects, and the assembly of each hook's
                // manipulator names the mod.
                var map = typeof(ILHook).GetField("_Map", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) as IDictionary;
                object hooks = map != null && map.Contains(original) ? map[original] : null;
                var chain = hooks?.GetType().GetField("Chain", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(hooks) as IEnumerable;
                foreach (object link in chain ?? new object[0])
                {
                    string mod = (link as ILHook)?.Manipulator?.Method?.DeclaringType?.Assembly.GetName().Name;
                    // Hooks made by Harmony or MonoMod themselves are not credited to any mod.
                    if (mod == null || mod == "0Harmony" || mod.StartsWith("MonoMod", StringComparison.Ordinal)) continue;
                    if (!ilOwners.TryGetValue(path, out var own)) ilOwners[path] = own = new SortedSet<string>(StringComparer.Ordinal);
                    own.Add(mod);
                }
            }
            catch { /* no IL hooks to read */ }
            try
            {
                Patches info = Harmony.GetPatchInfo(original);
                if (info == null) return;
                foreach (HarmonyLib.Patch p in info.Transpilers)
                {
                    string mod = p?.PatchMethod?.DeclaringType?.Assembly.GetName().Name;
                    if (mod == null) continue;
                    if (!ilOwners.TryGetValue(path, out var own)) ilOwners[path] = own = new SortedSet<string>(StringComparer.Ordinal);
                    own.Add(mod);
                }
            }
            catch { /* no patches to read */ }
        }

        // True when a method's IL hooks are applied but its detour is gone, so it no longer runs the mods' changes.
        internal static bool Stripped(MethodBase m)
        {
            try
            {
                var map = typeof(ILHook).GetField("_Map", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) as IDictionary;
                if (map == null || m == null) return false;
                object hooks;
                // The map is locked only long enough to look up and fetch the entry.
                lock (map)
                {
                    if (!map.Contains(m)) return false;
                    hooks = map[m];
                }
                if (hooks == null) return false;
                FieldInfo detour = hooks.GetType().GetField("Detour", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (detour == null || detour.GetValue(hooks) != null) return false;
                var chain = hooks.GetType().GetField("Chain", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(hooks) as IEnumerable;
                if (chain == null) return false;
                foreach (object link in chain)
                {
                    if (link is ILHook hook && hook.IsApplied) return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        // A method's name as the report shows it: compiler-made types and lambdas get the name of the code that wrote them.
        internal static string LabelOf(MethodBase m)
        {
            Type type = m.DeclaringType;
            if (type == null) return m.Name;
            string typeName = type.Name;
            if (typeName.StartsWith("<", StringComparison.Ordinal) && type.DeclaringType != null) typeName = type.DeclaringType.Name;
            string name = m.Name;
            int end = name.IndexOf('>');
            if (name.StartsWith("<", StringComparison.Ordinal) && end > 1) name = name.Substring(1, end - 1);
            return type.Assembly.GetName().Name + ":" + typeName + "." + name;
        }

        /// <summary>
        /// The simple name of the declaring assembly, or "?" when there is no declaring type.
        /// </summary>
        private static string ModOf(MethodBase m) => m.DeclaringType?.Assembly.GetName().Name ?? "?";

        // ---- the timer's own cost --------------------------------------------

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Probe(int x) => x + 1;

        // Times a loop of calls to Probe, bare and with the timer on it; returns the cost of one timed call in ns, or -1.
        internal static double Calibrate()
        {
            MethodInfo probe = typeof(HookTimer).GetMethod(nameof(Probe), BindingFlags.Static | BindingFlags.NonPublic);
            int x = 0;
            bool wasRunning = Running;
            bool patched = false;
            int wasThread = mainThread;
            // Warm is set so the probe skips first-call handling, and every call lands in Calls
            // and Ticks.
            var entry = new Entry("probe", "probe", "probe", "probe") { Warm = true };
            try
            {
                if (harmony == null) harmony = new Harmony(HarmonyId);
                for (int i = 0; i < 2000; i++) x = Probe(x);
                var bare = new List<double>();
                for (int r = 0; r < 5; r++)
                {
                    long start = Now();
                    for (int i = 0; i < 20000; i++) x = Probe(x);
                    bare.Add(Now() - start);
                }
                double baseline = Middle(bare);

                harmony.Patch(probe, prefix: Patch(nameof(Enter), 800), postfix: Patch(nameof(Exit), 0));
                patched = true;
                byMethod[probe] = entry;
                // Open and Close only count while Running is true and on mainThread, so both are
                // set for the loop. The finally block restores them.
                mainThread = Thread.CurrentThread.ManagedThreadId;
                Running = true;
                depth = 0;
                for (int i = 0; i < 2000; i++) x = Probe(x);
                var perCall = new List<double>();
                var inside = new List<double>();
                for (int r = 0; r < 5; r++)
                {
                    depth = 0;
                    // An outer level is opened and never closed, so each probe call runs nested
                    // under a caller, as hooked calls usually do.
                    Open();
                    // Counters are cleared on each round, so each round's average own time stands
                    // alone.
                    entry.Calls = entry.Ticks = 0;
                    long start = Now();
                    for (int i = 0; i < 20000; i++) x = Probe(x);
                    long elapsed = Now() - start;
                    perCall.Add(Math.Max(0d, (elapsed - baseline) / 20000));
                    inside.Add(entry.Calls > 0 ? (double)entry.Ticks / entry.Calls : 0);
                }
                double total = Middle(perCall);
                // The inside share can't be larger than the whole cost, so outsideTicks is never
                // negative.
                double within = Math.Min(total, Middle(inside));
                insideTicks = within;
                outsideTicks = total - within;
                return total * 1e9 / Stopwatch.Frequency;
            }
            catch
            {
                insideTicks = outsideTicks = 0;
                return -1;
            }
            finally
            {
                Running = wasRunning;
                mainThread = wasThread;
                depth = 0;
                byMethod.Remove(probe);
                if (patched)
                {
                    try { harmony.Unpatch(probe, HarmonyPatchType.All, HarmonyId); } catch { /* already not ours */ }
                }
            }
        }

        /// <summary>
        /// Sorts the list in place and takes index Count/2. With the five values Calibrate passes,
        /// that is the third smallest. An empty list would throw.
        /// </summary>
        internal static double Middle(List<double> values)
        {
            values.Sort();
            return values[values.Count / 2];
        }

        private static long Now() => Stopwatch.GetTimestamp();

        private static double Seconds(long from, long to) => (double)(to - from) / Stopwatch.Frequency;

        internal static double Ms(double ticks) => ticks * 1000 / Stopwatch.Frequency;

        private static string SafeScene()
        {
            try
            {
                return Scene() ?? "?";
            }
            catch
            {
                return "?";
            }
        }

        // Measured ticks with the timer's own cost taken out.
        internal static double Net(long ticks, long calls, long made)
        {
            double net = ticks - calls * insideTicks - made * outsideTicks;
            return net > 0 ? net : 0;
        }

        // ---- reports ----------------------------------------------------------

        private static void ResetRun()
        {
            foreach (Entry e in entries)
            {
                e.Calls = e.Ticks = e.Max = e.Kids = e.StageCalls = e.StageTicks = e.StageMax = e.StageKids = 0;
            }
            misses = 0;
            depth = 0;
            stagePart = 0;
            firstCalls = firstTicks = stageFirstCalls = stageFirstTicks = 0;
            runStart = stageStart = Now();
        }

        /// <summary>
        /// A report is made only if at least 5 seconds passed and something was called. Either way
        /// the stage counters clear and stageStart moves to now. Example: a 300-second interval
        /// report is "part 1", and the report at stage end is "part 2". A stage with no interval
        /// report gets no part number at stage end.
        /// </summary>
        private static void EmitStage(bool stageEnd)
        {
            long now = Now();
            double seconds = Seconds(stageStart, now);
            if (seconds >= 5 && entries.Any(e => e.StageCalls > 0))
            {
                stagePart++;
                string title = "stage " + stageName + (stagePart > 1 || !stageEnd ? " part " + stagePart : "");
                foreach (string line in Report(title, seconds, stage: true))
                {
                    CompatShieldPatcher.Log.LogInfo(line);
                }
            }
            foreach (Entry e in entries)
            {
                e.StageCalls = e.StageTicks = e.StageMax = e.StageKids = 0;
            }
            stageFirstCalls = stageFirstTicks = 0;
            stageStart = now;
        }

        /// <summary>
        /// stage picks the stage counters over the run counters. The header converts per-second
        /// milliseconds to percent: 1200 ms over 60 s is 20 ms each second, and 1200 / 600 gives
        /// 2.0%. Stage reports list up to 8 mods and 8 hooks. Run reports list up to 12 mods and 15
        /// hooks, and add per-method lines and the shared line.
        /// </summary>
        internal static List<string> Report(string title, double seconds, bool stage)
        {
            var lines = new List<string>();
            Func<Entry, long> C = e => stage ? e.StageCalls : e.Calls;
            Func<Entry, long> M = e => stage ? e.StageMax : e.Max;
            Func<Entry, double> T = e => stage ? Net(e.StageTicks, e.StageCalls, e.StageKids) : Net(e.Ticks, e.Calls, e.Kids);
            List<Entry> seen = entries.Where(e => C(e) > 0).ToList();
            if (seen.Count == 0 || seconds <= 0)
            {
                lines.Add("Hook timer: " + title + ": nothing was timed");
                return lines;
            }
            double total = seen.Sum(T);
            long calls = seen.Sum(C);
            double totalMs = Ms(total);
            // This is the full cost per call, inside and outside, times the number of calls, which
            // Net has already removed from total.
            double costMs = Ms(calls * (insideTicks + outsideTicks));
            long firsts = stage ? stageFirstCalls : firstCalls;
            double firstMs = Ms(stage ? stageFirstTicks : firstTicks);
            lines.Add($"Hook timer: {title}, {seconds:0} s: {totalMs:0} ms inside the watched game methods and events " +
                      $"({totalMs / seconds:0.0} ms each second, {totalMs / (seconds * 10):0.0}% of the time) " +
                      $"over {calls} timed calls" +
                      (overheadNs >= 0 ? $"; the timer itself added about {costMs:0} ms on top, already taken out" : "") +
                      (firsts > 0 ? $"; {firsts} first calls ({firstMs:0} ms, mostly compiling the method once with the timer in it) are left out of every number" : "") +
                      ". Each line is that code's own time, calls it makes into other timed code left out");

            int modLines = stage ? 8 : 12;
            int hookLines = stage ? 8 : 15;
            int n = 0;
            var mods = seen.GroupBy(e => e.Mod)
                           .Select(g => new { Mod = g.Key, Ticks = g.Sum(T), Calls = g.Sum(C), Max = g.Max(M) })
                           .OrderByDescending(g => g.Ticks)
                           .Take(modLines);
            foreach (var r in mods)
            {
                lines.Add($"Hook timer:   mod {++n}. {r.Mod}: {Ms(r.Ticks):0} ms ({Ms(r.Ticks) / seconds:0.00} ms each second, " +
                          $"{(total > 0 ? 100 * r.Ticks / total : 0):0}% of the total), " +
                          $"{r.Calls} calls, slowest call {Ms(r.Max):0.00} ms");
            }

            n = 0;
            foreach (Entry hook in seen.Where(e => e.Kind != "game").OrderByDescending(T).Take(hookLines))
            {
                lines.Add($"Hook timer:   hook {++n}. {hook.Label} ({hook.Kind} on {hook.Where()}): {Ms(T(hook)):0} ms, " +
                          $"{Ms(T(hook)) / C(hook):0.0000} ms a call, {C(hook)} calls, slowest {Ms(M(hook)):0.00} ms");
            }
            if (stage) return lines;

            n = 0;
            // Handlers sit on no game method, and entries on several methods can't be split
            // between them, so both are left out. Each path's total adds its game entries to the
            // hooks and patches on it, while the call count comes from the game entries alone.
            var methods = seen.Where(e => e.Kind != "handler" && e.Also == null)
                              .GroupBy(e => e.Path)
                              .Select(g => new
                              {
                                  Path = g.Key,
                                  Ticks = g.Sum(T),
                                  Game = g.Where(e => e.Kind == "game").Sum(T),
                                  Calls = g.Where(e => e.Kind == "game").Sum(C)
                              })
                              .OrderByDescending(g => g.Ticks)
                              .Take(8);
            foreach (var method in methods)
            {
                string il = ilOwners.TryGetValue(method.Path, out var owners) && owners.Count > 0
                    ? "; IL hooks (counted as game code) by " + string.Join(", ", owners)
                    : "";
                lines.Add($"Hook timer:   method {++n}. {method.Path}: {Ms(method.Ticks):0} ms in {method.Calls} calls " +
                          $"({(method.Calls > 0 ? Ms(method.Ticks) / method.Calls : 0):0.0000} ms a call), " +
                          $"game code {Ms(method.Game):0} ms, mod hooks and patches {Ms(method.Ticks - method.Game):0} ms{il}");
            }

            // The entries kept out of the method lines are listed here, so their time still shows
            // in the report.
            List<Entry> shared = seen.Where(e => e.Kind != "handler" && e.Also != null).OrderByDescending(T).ToList();
            if (shared.Count > 0)
            {
                lines.Add($"Hook timer:   not in the method lines: {Ms(shared.Sum(T)):0} ms in " +
                          (shared.Count == 1 ? "1 hook or patch method that sits" : $"{shared.Count} hook and patch methods that each sit") +
                          " on more than one game method, so the time can't be split between them (" +
                          string.Join(", ", shared.Take(3).Select(e => $"{e.Label} {Ms(T(e)):0} ms")) +
                          (shared.Count > 3 ? ", ..." : "") + ")");
            }
            return lines;
        }

        // ---- for the tests ----------------------------------------------------

        internal static void ResetForTest()
        {
            Running = false;
            depth = 0;
            misses = 0;
            skipCount = 0;
            failCount = 0;
            stagePart = 0;
            frames = 0;
            stopped = saidStart = capHit = overBudget = false;
            overheadNs = -1;
            insideTicks = outsideTicks = 0;
            firstCalls = firstTicks = stageFirstCalls = stageFirstTicks = 0;
            stageName = "?";
            byMethod.Clear();
            entries.Clear();
            refused.Clear();
            ilOwners.Clear();
            mainThread = Thread.CurrentThread.ManagedThreadId;
            if (harmony == null) harmony = new Harmony(HarmonyId);
            runStart = stageStart = Now();
        }

        /// <summary>
        /// Passes a null clock, so no pass budget applies.
        /// </summary>
        internal static bool TimeForTest(MethodBase m, string path, string kind)
        {
            Time(m, path, kind, null);
            return byMethod.ContainsKey(Canon(m));
        }

        internal static void UntimeForTest(MethodBase m)
        {
            try { harmony.Unpatch(Canon(m), HarmonyPatchType.All, HarmonyId); } catch { /* already not ours */ }
            byMethod.Remove(Canon(m));
        }

        internal static Entry EntryOf(MethodBase m) => byMethod.TryGetValue(Canon(m), out var e) ? e : null;

        /// <summary>
        /// Added with Warm set, so its first call counts as a normal call.
        /// </summary>
        internal static Entry AddEntryForTest(MethodBase m, string label, string mod, string path, string kind)
        {
            var e = new Entry(label, mod, path, kind) { Warm = true };
            byMethod[m] = e;
            entries.Add(e);
            return e;
        }

        internal static void ColdForTest(Entry e) => e.Warm = false;
        internal static void AlsoForTest(Entry e, string path) => e.AlsoOn(path);
        internal static long[] FirstsForTest => new[] { firstCalls, firstTicks, stageFirstCalls, stageFirstTicks };
        internal static void StageEndForTest() => EmitStage(stageEnd: true);
        internal static void CountForTest(Entry e, long calls, long ticks, long max, long made)
        {
            e.Calls = e.StageCalls = calls;
            e.Ticks = e.StageTicks = ticks;
            e.Max = e.StageMax = max;
            e.Kids = e.StageKids = made;
        }
        internal static void NoteIlOwnerForTest(string path, string mod)
        {
            if (!ilOwners.TryGetValue(path, out var own)) ilOwners[path] = own = new SortedSet<string>(StringComparer.Ordinal);
            own.Add(mod);
        }
        internal static void SetCostForTest(double inside, double outside)
        {
            insideTicks = inside;
            outsideTicks = outside;
            // overheadNs is derived from the two given costs, the same way Calibrate converts
            // ticks to nanoseconds.
            overheadNs = (inside + outside) * 1e9 / Stopwatch.Frequency;
        }
        internal static int DepthForTest { get => depth; set => depth = value; }
        internal static long MissesForTest => misses;
        internal static bool StoppedForTest => stopped;
        internal static string IlOwnersForTest(MethodBase original, string path)
        {
            NoteIlOwners(original, path);
            return ilOwners.TryGetValue(path, out var s) ? string.Join(", ", s) : "";
        }
        internal static double InsideForTest => insideTicks;
        internal static double OutsideForTest => outsideTicks;
        internal static void FrameForTest() => OnFrame();

        // One timed method and its counts, for the whole run and for the current stage.
        internal sealed class Entry
        {
            public readonly string Label;
            public readonly string Mod;
            public readonly string Path;
            public readonly string Kind;
            public long Calls;
            public long Ticks;
            public long Max;
            public long Kids;
            public long StageCalls;
            public long StageTicks;
            public long StageMax;
            public long StageKids;
            public bool Warm;
            public List<string> Also;      // other game methods this one is also on

            public Entry(string label, string mod, string path, string kind)
            {
                Label = label;
                Mod = mod;
                Path = path;
                Kind = kind;
            }

            /// <summary>
            /// Ignores null and the entry's own Path, and adds each other path only once.
            /// </summary>
            public void AlsoOn(string path)
            {
                if (path == null || path == Path) return;
                if (Also == null) Also = new List<string>();
                if (!Also.Contains(path)) Also.Add(path);
            }

            /// <summary>
            /// For example, Path "A.M" with Also holding "B.N" and "C.O" gives "A.M and 2 more".
            /// With one extra path, both paths are named.
            /// </summary>
            public string Where()
            {
                if (Also == null || Also.Count == 0) return Path;
                if (Also.Count != 1) return $"{Path} and {Also.Count} more";
                return Path + " and " + Also[0];
            }
        }
    }
}
