/*
 * Makes the game's on-kill fire chain run as a flat sequence instead of nested calls. A Harmony
 * prefix and finalizer on the static four-parameter ProcIgniteOnKill share a depth counter: the
 * outermost call runs normally, while any call made during it has its arguments copied into a
 * shared queue and is skipped. When the outermost call ends, the finalizer drains the queue,
 * invoking the patched method by reflection for each entry, so that every entry passes through the
 * prefix again at depth 0. A fixed-update handler drains whatever is left over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace CompatShield {
    // The game's on-kill fire chain (GlobalEventManager.ProcIgniteOnKill) calls itself when a
    // blast kills another enemy. This makes every chained blast run after the current blast
    // instead of inside it; each one is re-checked before it runs (its victim may be destroyed
    // by then), and the queue is also emptied after every fixed update.
    public static class GasolineChainFix {
        /// <summary>
        /// With 1, only the outermost call runs directly; every call at depth 1 or more is queued.
        /// </summary>
        public const int MaxDepth = 1;
        /// <summary>
        /// Queue entries past this count are dropped, and Drain never runs more than this many.
        /// </summary>
        const int MaxQueued = 2048;

        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

        static readonly List<object[]> queued = new List<object[]>();
        static readonly Dictionary<string, int> failures = new Dictionary<string, int>();
        static int depth, deferredTotal, skippedGone;
        static bool draining;
        /// <summary>
        /// Invoking this runs through the patch, so chained blasts get the same depth handling.
        /// </summary>
        static MethodInfo target;

        public static void Apply(Harmony h, Assembly ror2) {
            try {
                // The first static method of that name with four parameters is used.
                var pil = ror2?.GetType("RoR2.GlobalEventManager")?.GetMethods(Any)
                    .FirstOrDefault(m => m.Name == "ProcIgniteOnKill" && m.IsStatic && m.GetParameters().Length == 4);
                var onUpdate = ror2?.GetType("RoR2.RoR2Application")?.GetEvent("onFixedUpdate", Any);
                if (pil == null || onUpdate == null) {
                    CompatShieldPatcher.Log.LogWarning("Gasoline chain fix: expected game members not found, not applied");
                    return;
                }
                target = pil;
                h.Patch(pil,
                    prefix: Method(nameof(Prefix)),
                    finalizer: Method(nameof(Finalizer)));
                // The event is static, so it takes a null target.
                onUpdate.AddEventHandler(null, new Action(RunDeferred));
                CompatShieldPatcher.Log.LogInfo("Gasoline: chain reactions now run one blast at a time instead of nesting");
            } catch (Exception e) {
                CompatShieldPatcher.Log.LogError("Gasoline chain fix failed to apply: " + e);
            }
        }

        static HarmonyMethod Method(string name) => new HarmonyMethod(typeof(GasolineChainFix).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static));

        /// <summary>
        /// __state carries to the finalizer whether this call raised depth, so only calls that did
        /// will lower it.
        /// </summary>
        static bool Prefix(object[] __args, out bool __state) {
            if (depth >= MaxDepth) { // a nested blast
                __state = false;
                // The clone gives the queue its own array, so later writes to Harmony's argument
                // array cannot change a queued entry.
                if (queued.Count < MaxQueued) queued.Add((object[])__args.Clone());
                if (deferredTotal++ == 0) {
                    CompatShieldPatcher.Log.LogInfo("Gasoline: a chain reaction was run one blast at a time (shown once)");
                }
                // Returning false skips the original for this nested call.
                return false;
            }
            depth++;
            __state = true;
            return true;
        }

        /// <summary>
        /// Harmony runs the finalizer whether or not the original threw; __exception is null on
        /// success.
        /// </summary>
        static void Finalizer(Exception __exception, bool __state) {
            try {
                if (__state) depth--;
                // Only the call that brought depth back to 0 drains, never during a drain, and not
                // after a stack overflow.
                if (__state && depth == 0 && !draining && queued.Count > 0
                    && !(__exception is StackOverflowException)) Drain();
            } catch { }
        }

        static void Drain() {
            draining = true;
            try {
                // Count is read again on every pass, so blasts queued by blasts run here join the
                // same drain. Example: the outer call queues A and B, and A queues C; the loop
                // runs A, B and C in that order.
                for (int i = 0; i < queued.Count && i < MaxQueued; i++) RunOne(queued[i]);
            } finally {
                // Clearing in finally also discards any entries beyond MaxQueued.
                queued.Clear();
                draining = false;
            }
        }

        // re-check at run time: the victim may have been destroyed while it waited in the line
        static void RunOne(object[] args) {
            // Only a destroyed Unity object in the third argument is skipped; a plain null still
            // runs.
            if (args.Length > 2 && IsGone(args[2])) { skippedGone++; return; }
            try { target.Invoke(null, args); }
            catch (Exception e) {
                var inner = e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e;
                string sig = inner.GetType().FullName + " @ " + (inner.TargetSite?.DeclaringType?.FullName ?? "?") + "." + inner.TargetSite?.Name;
                failures.TryGetValue(sig, out int n);
                failures[sig] = n + 1;
                if (n < 3) CompatShieldPatcher.Log.LogWarning($"Gasoline: a chained blast threw (#{n + 1} of this error; first 3 shown): {inner}");
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static bool IsGone(object body) => body is UnityEngine.Object o && !o;

        // called after every fixed update in addition to the internal trigger
        public static void RunDeferred() { if (depth == 0 && !draining && queued.Count > 0) Drain(); }
    }
}
