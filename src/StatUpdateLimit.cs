using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CompatShield
{
    // The game rebuilds a character's stats in FixedUpdate whenever its stat cache is
    // dirty. The patch lets a body's automatic rebuild run at most once per interval of
    // game time; other ways of asking for one behave as before. 0 turns it off.
    public static class StatUpdateLimit
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic
                                       | BindingFlags.Public | BindingFlags.Static;

        // how many bodies top the stage log line
        internal const int TopNames = 5;

        /// <summary>
        /// Gate reads this on every call. If Apply runs again with 0 after patching, next becomes
        /// now + 0, so every dirty tick runs.
        /// </summary>
        private static float interval;
        // kept for the stage summary, cleared at each stage start and run end
        private static readonly Dictionary<object, Entry> bodies
            = new Dictionary<object, Entry>(new SameObject());
        private sealed class Entry { public float next; public int waits; public string name; }
        internal static System.Func<float> Clock = () => Time.fixedTime;
        internal static System.Func<object, string> NameOf = o => (o as UnityEngine.Object)?.name ?? "?";
        private static long ran, waited;

        // so a second Apply after a failed one can tell it hasn't put a transpiler on yet
        private static bool patched;
        // true while the transpiler replaced the read; false means it left FixedUpdate alone
        private static bool rewritten;
        private static string problem;
        private static Harmony patcher;
        private static System.Reflection.Assembly game;

        public static void Apply(Harmony h, System.Reflection.Assembly ror2, float seconds)
        {
            interval = seconds;
            // patcher is assigned before the event lookup, so after the first call gets this far,
            // a later Apply never adds a second run-start handler, even if this one failed.
            if (seconds <= 0f || patcher != null) return;
            try
            {
                patcher = h;
                game = ror2;
                // patch the method only once a run has started
                var run = ror2.GetType("RoR2.Run");
                var ev = run == null ? null : run.GetEvent("onRunStartGlobal",
                    BindingFlags.Public | BindingFlags.Static);
                if (ev == null) throw new MissingMemberException("RoR2.Run.onRunStartGlobal not found");
                ev.AddEventHandler(null, Delegate.CreateDelegate(ev.EventHandlerType,
                    typeof(StatUpdateLimit).GetMethod(nameof(OnRunStart), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogWarning("Stat limit: can't watch run starts, not applied: " + e.Message);
            }
        }

        private static void OnRunStart(object run)
        {
            // Setting patched before patching means the patch is tried at most once per launch,
            // even if it throws. Later run starts do nothing.
            if (patched) return;
            patched = true;
            try
            {
                var body = game.GetType("RoR2.CharacterBody");
                var fu = body == null ? null : body.GetMethod("FixedUpdate", Any);
                if (fu == null) throw new MissingMethodException("RoR2.CharacterBody.FixedUpdate not found");
                patcher.Patch(fu, transpiler: new HarmonyMethod(
                    typeof(StatUpdateLimit).GetMethod(nameof(Transpiler), Any)));
                // rewritten is set by the transpiler, which Harmony runs inside Patch, so its
                // outcome is known here.
                if (!rewritten)
                {
                    CompatShieldPatcher.Log.LogWarning(
                        "Stat limit: CharacterBody.FixedUpdate isn't the expected shape, not applied: " + problem);
                    return;
                }
                // Stage lines are hooked only when the rewrite applied. An untouched FixedUpdate
                // gives no summary.
                WatchStageEnds();
                CompatShieldPatcher.Log.LogInfo(
                    $"Stat limit: one character's automatic stat update now runs at most once every {interval:0.###} s; " +
                    "a single change still applies at once");
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogWarning("Stat limit: can't patch CharacterBody.FixedUpdate, not applied: " + e.Message);
            }
        }

        // every wait was one avoided stat rebuild; one line a stage tells how many there
        // were and the bodies that paid for most of them
        private static void WatchStageEnds()
        {
            var handler = typeof(StatUpdateLimit).GetMethod(nameof(OnStageEdge),
                BindingFlags.NonPublic | BindingFlags.Static);
            // a stage start and a run's end both close the current stage's count
            foreach (var edge in new[] { ("RoR2.Stage", "onStageStartGlobal"),
                                         ("RoR2.Run", "onRunDestroyGlobal") })
            try
            {
                var watched = game.GetType(edge.Item1)?.GetEvent(edge.Item2,
                    BindingFlags.Public | BindingFlags.Static);
                // A missing event costs only its own edge's line. The other edge is still hooked
                // by its own pass through the loop.
                if (watched == null)
                {
                    CompatShieldPatcher.Log.LogWarning($"Stat limit: {edge.Item1}.{edge.Item2} not found, no stage line from it");
                    continue;
                }
                watched.AddEventHandler(null, Delegate.CreateDelegate(watched.EventHandlerType, handler));
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogWarning($"Stat limit: can't watch {edge.Item1}.{edge.Item2}, no stage line from it: {e.Message}");
            }
        }

        private static void OnStageEdge(object source)
        {
            try { EndStage(); }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogWarning("Stat limit: couldn't write the stage line: " + e.Message);
            }
        }

        // The building blocks of the shape: load the flag, branch on it, load the body,
        // then call RecalculateStats, so a branch or a call nobody here knows about
        // can't hide one that isn't a recalculation behind the same pattern. A second
        // read of the flag means the game grew logic after this shape was checked, and
        // leaving it alone is the only safe outcome then.
        internal static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase original)
        {
            var type = original.DeclaringType;
            var dirty = type.GetField("statsDirty", Any);
            var recalc = type.GetMethod("RecalculateStats", Any);
            var gate = typeof(StatUpdateLimit).GetMethod(nameof(Gate), Any);
            var result = Rewrite(instructions.ToList(), dirty, recalc, gate, out problem);
            rewritten = problem == null;
            return result;
        }

        internal static List<CodeInstruction> Rewrite(List<CodeInstruction> code,
            FieldInfo dirty, MethodInfo recalc, MethodInfo gate, out string why)
        {
            why = null;
            // A missing piece leaves the code unchanged. why stays null only when the rewrite
            // applied.
            if (dirty == null || recalc == null || gate == null)
            {
                why = "statsDirty or RecalculateStats is missing";
                return code;
            }
            // readAt keeps the last match, which is the only one once found is 1.
            int readAt = -1, found = 0;
            for (int i = 0; i < code.Count; i++)
                if (code[i].opcode == OpCodes.Ldfld && Equals(code[i].operand, dirty)) { readAt = i; found++; }
            if (found != 1)
            {
                why = $"expected one read of statsDirty, found {found}";
                return code;
            }
            // load the flag, decide on it, call the recalculation: bail out to the game's
            // own code if the compiler laid it out any other way
            if (readAt + 3 >= code.Count
                || (code[readAt + 1].opcode != OpCodes.Brfalse && code[readAt + 1].opcode != OpCodes.Brfalse_S)
                || code[readAt + 2].opcode != OpCodes.Ldarg_0
                || (code[readAt + 3].opcode != OpCodes.Call && code[readAt + 3].opcode != OpCodes.Callvirt)
                || !Equals(code[readAt + 3].operand, recalc))
            {
                why = "the read isn't followed by a branch and a RecalculateStats call";
                return code;
            }
            // between the read and the branch, the flag and the body go through the gate,
            // and its answer decides the branch in place of the flag
            code.Insert(readAt + 1, new CodeInstruction(OpCodes.Ldarg_0));
            code.Insert(readAt + 2, new CodeInstruction(OpCodes.Call, gate));
            return code;
        }

        // true lets the rebuild run now; a body asked again before its interval is up
        // waits, and any error lets the rebuild run
        public static bool Gate(bool dirty, object body)
        {
            // A clean flag never reads the clock or creates an entry.
            if (!dirty) return false;
            try
            {
                float now = Clock();
                Entry last;
                if (!bodies.TryGetValue(body, out last))
                {
                    // A body's first dirty tick runs at once and starts its interval. With 0.2 s,
                    // a rebuild at 10.0 makes a dirty tick at 10.1 wait, and one at 10.2 runs.
                    bodies[body] = new Entry { next = now + interval };
                    ran++;
                    return true;
                }
                if (now >= last.next)
                {
                    last.next = now + interval;
                    ran++;
                    return true;
                }
                // A skipped tick leaves statsDirty as the game had it, so a body that is still
                // dirty asks again next tick. Each such tick counts as one wait.
                waited++;
                last.waits++;
                // Only bodies that wait are named, and each only once.
                if (last.name == null) last.name = NameOf(body);
                return false;
            }
            catch
            {
                // Any failure in the clock or the bookkeeping lets the rebuild run, so an error
                // never holds stats back.
                return true;
            }
        }

        // one line across the current stage's automatic rebuilds (ran/waited reset at
        // each stage), the bodies that paid the waits showing how the limit interfered
        internal static string Summary()
        {
            // A stage with no automatic rebuilds gives no line.
            if (ran == 0 && waited == 0) return null;
            var counts = new Dictionary<string, long>();
            foreach (var e in bodies.Values)
            {
                if (e.waits == 0) continue;
                // The suffix is dropped so that clones of the same prefab add up under one name.
                // For example, two bodies with 3 and 4 waits show as one entry with 7.
                var name = (e.name ?? "?").Replace("(Clone)", "");
                long c;
                counts.TryGetValue(name, out c);
                counts[name] = c + e.waits;
            }
            // Ties are ordered by ordinal name so the line comes out the same each time.
            var top = string.Join(", ", counts
                .OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal)
                .Take(TopNames).Select(p => p.Key + " " + p.Value));
            return $"Stat limit: last stage ran {ran} automatic stat updates; physics ticks that waited: {waited}"
                   + (top.Length > 0 ? ", most waiting: " + top : "");
        }

        internal static void EndStage()
        {
            var line = Summary();
            if (line != null) CompatShieldPatcher.Log.LogInfo(line);
            // Clearing drops references to bodies from the finished stage and restarts every
            // body's interval.
            bodies.Clear();
            ran = waited = 0;
        }

        // tests swap the clock and the naming and put the shipped values back
        internal static void ResetForTest(float seconds)
        {
            interval = seconds;
            bodies.Clear();
            ran = waited = 0;
            patched = rewritten = false;
            problem = null;
            patcher = null;
            game = null;
        }

        private sealed class SameObject : IEqualityComparer<object>
        {
            /// <summary>
            /// On object parameters, == is a reference comparison. The new keyword hides the static
            /// object.Equals.
            /// </summary>
            public new bool Equals(object a, object b) { return a == b; }
            /// <summary>
            /// RuntimeHelpers.GetHashCode ignores overrides, which matches the reference comparison
            /// above.
            /// </summary>
            public int GetHashCode(object o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        }
    }
}
