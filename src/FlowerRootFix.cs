/*
 * Takes over the unroot loop that runs when the flower projectile's OnExit fires, so one destroyed
 * body cannot stop the rest from being unrooted. Apply looks up the bodies field, the Entangle
 * buff and the CharacterBody.RemoveBuff overload by reflection, then checks OnExit's IL with
 * LoopMatches before it installs Prefix. Prefix copies the list, sets the field to null so the
 * game's own loop then finds it already cleared, and hands each copied body to Unroot. Unroot
 * skips gone bodies and catches each body's exception separately. Static counters and sets keep
 * log output bounded across every call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace CompatShield {
    // An expiring REX flower unroots every body it caught in one loop; a body that is already
    // gone stops that loop for the rest. This takes the loop over (only when the game's IL still
    // has the expected shape) and unroots each body on its own, skipping the gone ones.
    public static class FlowerRootFix {
        /// <summary>
        /// Covers every member kind, so lookups do not depend on visibility or on whether a member
        /// is static.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

        /// <summary>
        /// Keyed by exception type plus throwing method; the count lets each distinct error be
        /// logged at most three times.
        /// </summary>
        static readonly Dictionary<string, int> failures = new Dictionary<string, int>();
        static readonly HashSet<string> errors = new HashSet<string>();
        /// <summary>
        /// These three are filled by Apply. Prefix and Unroot use them without null checks, which
        /// holds only because Prefix is patched after all of them were found.
        /// </summary>
        static FieldInfo rootedBodies;
        static FieldInfo entangle;
        static MethodInfo removeBuff;
        static int skippedGone;

        /// <summary>
        /// Replaceable by other code in the assembly; by default it is UnityGone.
        /// </summary>
        internal static Func<object, bool> IsGone = UnityGone;

        public static void Apply(Harmony h, Assembly ror2) {
            try {
                // The null-conditional chain turns a missing assembly, type or member into null
                // instead of an exception, so the single check below decides.
                var flower = ror2?.GetType("EntityStates.Treebot.TreebotFlower.TreebotFlower2Projectile");
                var buffDef = ror2?.GetType("RoR2.BuffDef");
                var onExit = flower?.GetMethod("OnExit", Any, null, Type.EmptyTypes, null);
                rootedBodies = flower?.GetField("rootedBodies", Any);
                // Buffs is a nested type inside RoR2Content, hence the '+' in the name.
                entangle = ror2?.GetType("RoR2.RoR2Content+Buffs")?.GetField("Entangle", Any);
                // The overload is chosen by its exact BuffDef parameter, so no other RemoveBuff
                // overload can match.
                removeBuff = buffDef == null ? null
                    : ror2.GetType("RoR2.CharacterBody")?.GetMethod("RemoveBuff", Any, null, new[] { buffDef }, null);
                // The field must be an IList because Prefix relies on Count and CopyTo.
                if (onExit == null || rootedBodies == null || entangle == null || removeBuff == null
                    || !typeof(IList).IsAssignableFrom(rootedBodies.FieldType)) {
                    CompatShieldPatcher.Log.LogWarning("REX flower fix: expected game members not found, not applied");
                    return;
                }
                var body = PatchProcessor.ReadMethodBody(onExit);
                if (body == null || !LoopMatches(body)) {
                    CompatShieldPatcher.Log.LogWarning("REX flower fix: unexpected IL in TreebotFlower2Projectile.OnExit (game updated?), left unchanged");
                    return;
                }
                // Prefix returns void, so the game's OnExit still runs after it.
                h.Patch(onExit, new HarmonyMethod(typeof(FlowerRootFix).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
                CompatShieldPatcher.Log.LogInfo("REX flower: an expiring flower now unroots every enemy it caught, even when one of them is already gone");
            } catch (Exception e) {
                CompatShieldPatcher.Log.LogError("REX flower fix failed to apply: " + e);
            }
        }

        // the list is read twice and cleared once (ldnull; stfld), and between the last read and
        // the clear there are only enumerator calls and one RemoveBuff(Entangle)
        internal static bool LoopMatches(IEnumerable<KeyValuePair<OpCode, object>> body) {
            // Nops are dropped so that the "previous instruction" checks below are not thrown off
            // by padding.
            var code = body.Where(ci => ci.Key != OpCodes.Nop).ToList();
            int loads = 0, clears = 0, removes = 0, lastLoad = -1, clearAt = -1;
            for (int i = 0; i < code.Count; i++) {
                // Only instructions whose operand is a field named rootedBodies count here; the
                // match is by name alone.
                if (!(code[i].Value is FieldInfo f) || f.Name != "rootedBodies") continue;
                if (code[i].Key == OpCodes.Ldfld) {
                    loads++;
                    lastLoad = i;
                } else if (code[i].Key == OpCodes.Stfld && i > 0 && code[i - 1].Key == OpCodes.Ldnull) {
                    clears++;
                    clearAt = i;
                } else {
                    // Any other access to the field, such as taking its address, rejects the
                    // method.
                    return false;
                }
            }
            // Example: loads at 3 and 10 and the clear at 25 pass, and the scan below covers 11 to
            // 24; a clear before the last load fails.
            if (loads != 2 || clears != 1 || lastLoad < 0 || clearAt < lastLoad) return false;
            for (int i = lastLoad + 1; i < clearAt; i++) {
                var op = code[i].Key;
                // Only call-like instructions are inspected; loads, branches and casts in between
                // are allowed.
                if (op != OpCodes.Call && op != OpCodes.Callvirt && op != OpCodes.Calli && op != OpCodes.Newobj) continue;
                // A newobj carries a constructor and calli no MethodInfo, so either one rejects
                // the method.
                if (!(code[i].Value is MethodInfo m)) return false;
                // RemoveBuff counts only when its argument was pushed just before it by an ldsfld
                // of a field named Entangle.
                if (m.Name == "RemoveBuff" && m.DeclaringType?.FullName == "RoR2.CharacterBody"
                    && code[i - 1].Key == OpCodes.Ldsfld && code[i - 1].Value is FieldInfo buff && buff.Name == "Entangle") {
                    removes++;
                    continue;
                }
                // The declaring-type test admits the generic collection types and IDisposable,
                // through which the enumerator's Dispose may be called.
                bool enumeratorCall = (m.Name == "GetEnumerator" || m.Name == "get_Current" || m.Name == "MoveNext" || m.Name == "Dispose")
                    && (m.DeclaringType == typeof(IDisposable) || m.DeclaringType?.Namespace == "System.Collections.Generic");
                if (!enumeratorCall) return false;
            }
            return removes == 1;
        }

        static void Prefix(object __instance) {
            object[] bodies;
            object buff;
            try {
                var list = rootedBodies.GetValue(__instance) as IList;
                // With a null or empty list the field is left untouched, and the game's OnExit
                // runs as it would unpatched.
                if (list == null || list.Count == 0) return;
                buff = entangle.GetValue(null);
                // Copying first means that nulling the field, or any change to the list while
                // unrooting, cannot disturb the iteration.
                bodies = new object[list.Count];
                list.CopyTo(bodies, 0);
                rootedBodies.SetValue(__instance, null);
            } catch (Exception e) {
                // Everything before SetValue only reads, so after a failure here the field still
                // holds the list and the game's loop unroots as usual.
                Once("read", "REX flower fix: couldn't take over the unroot loop, leaving it to the game: " + e);
                return;
            }
            // Kept outside the try, so that each body's failure is handled inside Unroot and the
            // rest still run.
            foreach (var body in bodies) Unroot(body, buff);
        }

        static void Unroot(object body, object buff) {
            try {
                if (IsGone(body)) {
                    // Post-increment: only the first skip sees 0 and logs.
                    if (skippedGone++ == 0) {
                        CompatShieldPatcher.Log.LogInfo("REX flower: skipped unrooting an enemy that was already gone (shown once)");
                    }
                    return;
                }
                removeBuff.Invoke(body, new[] { buff });
            } catch (Exception e) {
                // Reflection wraps the callee's exception; unwrapping it groups failures by the
                // real error.
                var inner = e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e;
                string sig = inner.GetType().FullName + " @ " + (inner.TargetSite?.DeclaringType?.FullName ?? "?") + "." + inner.TargetSite?.Name;
                failures.TryGetValue(sig, out int n);
                failures[sig] = n + 1;
                // n is the count before this failure, so n = 0, 1 and 2 are logged as #1 to #3 and
                // later ones are only counted.
                if (n < 3) CompatShieldPatcher.Log.LogWarning($"REX flower: unrooting one enemy threw, the others were still unrooted (#{n + 1} of this error; first 3 shown): {inner}");
            }
        }

        static void Once(string key, string message) {
            // HashSet.Add returns false for a key it already holds, so each key logs only once.
            if (errors.Add(key)) CompatShieldPatcher.Log.LogError(message + " (logged once)");
        }

        /// <summary>
        /// A plain null counts as gone here too, as does a Unity object whose bool conversion
        /// reports it destroyed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static bool UnityGone(object body) => body == null || (body is UnityEngine.Object o && !o);
    }
}
