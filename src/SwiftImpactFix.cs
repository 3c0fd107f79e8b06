using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace CompatShield
{
    // EnemiesReturns' Swift DeathState loads its impact effect through Addressables and
    // its load callback releases the handle right after storing the loaded object, so the
    // stored prefab can become invalid while it is still used. The patch removes that
    // release, and makes a corpse count as landed before its impact effect spawns.
    public static class SwiftImpactFix
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic
                                       | BindingFlags.Public | BindingFlags.Static;

        internal const string StateType = "EnemiesReturns.ModdedEntityStates.Swift.DeathState";

        // why the last load-callback rewrite was skipped, null when it applied
        internal static string releaseWhy;

        public static void Apply(Harmony h, System.Reflection.Assembly asm)
        {
            try
            {
                var state = asm.GetType(StateType);
                if (state == null)
                {
                    CompatShieldPatcher.Log.LogWarning("Swift impact fix: EnemiesReturns' Swift DeathState not found (mod updated?), not applied");
                    return;
                }

                var callback = FindCallback(state);
                if (callback == null)
                {
                    CompatShieldPatcher.Log.LogWarning("Swift impact fix: the impact-effect load callback (with its one Addressables.Release) not found (mod updated?), release part not applied");
                }
                else
                {
                    // The preset reason stays if the transpiler never runs, so a patch that didn't
                    // reach the rewrite is reported as inactive.
                    releaseWhy = "unexpected IL";
                    h.Patch(callback, transpiler: new HarmonyMethod(
                        typeof(SwiftImpactFix).GetMethod(nameof(KeepHandle), BindingFlags.NonPublic | BindingFlags.Static)));
                    // Harmony runs KeepHandle inside Patch, so releaseWhy already holds its
                    // outcome.
                    if (releaseWhy == null)
                        CompatShieldPatcher.Log.LogInfo("Swift: its impact-effect load keeps its handle, so the Beetle Guard impact effect can't lose its prefab mid-session");
                    else
                        CompatShieldPatcher.Log.LogWarning("Swift impact fix: " + releaseWhy + " in the impact-effect load callback, release part inactive");
                }

                // the landing part patches DeathState.FixedUpdate, where the impact effect spawns
                var fixedUpdate = state.GetMethod("FixedUpdate", Any | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (fixedUpdate == null)
                {
                    CompatShieldPatcher.Log.LogWarning("Swift impact fix: DeathState.FixedUpdate not found (mod updated?), landing part not applied");
                    return;
                }
                // Preset for the same reason as releaseWhy, and read right after Patch runs
                // LandFirst.
                landWhy = "unexpected IL";
                h.Patch(fixedUpdate, transpiler: new HarmonyMethod(
                    typeof(SwiftImpactFix).GetMethod(nameof(LandFirst), BindingFlags.NonPublic | BindingFlags.Static)));
                if (landWhy == null)
                    CompatShieldPatcher.Log.LogInfo("Swift: a corpse counts as landed before its impact effect spawns, so a broken effect can't throw every tick");
                else
                    CompatShieldPatcher.Log.LogWarning("Swift impact fix: " + landWhy + " in DeathState.FixedUpdate, landing part inactive");
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogError("Swift impact fix failed to apply: " + e);
            }
        }

        // the Addressables.Release<GameObject>(AsyncOperationHandle<GameObject>) call,
        // matched by shape so the compiler's own generic instantiation still counts
        internal static bool IsRelease(OpCode op, object operand)
        {
            var m = operand as MethodInfo;
            // Only direct calls with a MethodInfo operand can match. Anything else on the stack is
            // ignored.
            if ((op != OpCodes.Call && op != OpCodes.Callvirt) || m == null) return false;
            // Name, declaring type, GameObject type argument and the single handle parameter must
            // all match, so other Release overloads don't count.
            return m.Name == "Release"
                && m.DeclaringType == typeof(Addressables) && m.IsGenericMethod
                && m.GetGenericArguments()[0] == typeof(GameObject)
                && m.GetParameters().Length == 1
                && m.GetParameters()[0].ParameterType == typeof(AsyncOperationHandle<GameObject>);
        }

        // any instance method of a type nested in the state that takes the GameObject
        // handle, returns void, releases it exactly once and stores impactEffect;
        // exactly one match, or nothing at all
        internal static MethodInfo FindCallback(Type state)
        {
            var matches = new List<MethodInfo>();
            foreach (var type in state.GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public))
            foreach (var m in type.GetMethods(Any | BindingFlags.DeclaredOnly))
            {
                var ps = m.GetParameters();
                // Static methods are skipped. Only instance methods taking exactly one GameObject
                // handle and returning void are kept.
                if (m.IsStatic || m.ReturnType != typeof(void)
                    || ps.Length != 1 || ps[0].ParameterType != typeof(AsyncOperationHandle<GameObject>)) continue;
                var body = PatchProcessor.ReadMethodBody(m).ToList();
                // A body with no Release call, or with several, is not the callback.
                if (body.Count(ci => IsRelease(ci.Key, ci.Value)) != 1) continue;
                // the impact-effect assignment
                if (!body.Any(ci => ci.Key == OpCodes.Stsfld
                                    && ci.Value is FieldInfo f && f.Name == "impactEffect")) continue;
                matches.Add(m);
            }
            // Zero matches or several both give null, so an ambiguous shape leaves the release
            // alone.
            return matches.Count == 1 ? matches[0] : null;
        }

        // the load callback's one Addressables.Release goes, so the loaded asset stays
        // loaded; any other shape is left untouched
        private static IEnumerable<CodeInstruction> KeepHandle(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var calls = code.FindAll(ci => IsRelease(ci.opcode, ci.operand));
            if (calls.Count != 1)
            {
                releaseWhy = calls.Count == 0 ? "no Addressables.Release call" : "more than one Addressables.Release call";
                return code;
            }
            // Release takes the handle and returns nothing, so a Pop in its place leaves
            // the stack as it was
            calls[0].opcode = OpCodes.Pop;
            calls[0].operand = null;
            releaseWhy = null;
            return code;
        }

        // 'this.wasGrounded = true' in FixedUpdate, matched by shape rather than offset
        private static bool IsGroundedStore(CodeInstruction ci)
            => ci.opcode == OpCodes.Stfld && ci.operand is FieldInfo f
               && f.Name == "wasGrounded" && f.FieldType == typeof(bool);

        // why the last FixedUpdate rewrite was skipped, null when it applied
        internal static string landWhy;

        // stores 'wasGrounded = true' ahead of the first impact-effect load, so the body
        // counts as landed before the effect spawns; the original store stays where it was
        private static IEnumerable<CodeInstruction> LandFirst(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            int store = code.FindIndex(IsGroundedStore);
            // store < 2 leaves room for the two instructions before it. Together the checks
            // require exactly one store, and that it writes the constant 1 (true) to this.
            if (store < 2 || code.Count(IsGroundedStore) != 1
                || code[store - 2].opcode != OpCodes.Ldarg_0 || code[store - 1].opcode != OpCodes.Ldc_I4_1)
            {
                landWhy = "not exactly one 'wasGrounded = true'";
                return code;
            }
            // Only the first impactEffect load is considered.
            int effect = code.FindIndex(ci => ci.opcode == OpCodes.Ldsfld
                                              && ci.operand is FieldInfo f && f.Name == "impactEffect");
            // The load must come before the store, with a SimpleEffect call between them.
            // Otherwise the new store would not come ahead of the spawn.
            if (effect < 0 || effect > store
                || !code.Skip(effect).Take(store - effect).Any(ci => ci.opcode == OpCodes.Call
                    && ci.operand is MethodInfo m && m.Name == "SimpleEffect"))
            {
                landWhy = "no impact-effect spawn before 'wasGrounded = true'";
                return code;
            }
            // labels on the effect load move to the first new instruction, so a jump
            // there runs the new store too
            var bare = new CodeInstruction(OpCodes.Ldarg_0);
            // Without moving the labels, a branch to the effect load would jump past the new store
            // and miss it.
            var at = (IList)labelsField.GetValue(code[effect]);
            var to = (IList)labelsField.GetValue(bare);
            foreach (var label in at) to.Add(label);
            at.Clear();
            // code[store].operand is read before InsertRange runs. After the insert, the original
            // store sits 3 entries later.
            code.InsertRange(effect,
                new[] { bare, new CodeInstruction(OpCodes.Ldc_I4_1), new CodeInstruction(OpCodes.Stfld, code[store].operand) });
            landWhy = null;
            return code;
        }
        /// <summary>
        /// Labels are reached through CodeInstruction's public labels field and handled as an
        /// IList.
        /// </summary>
        private static readonly FieldInfo labelsField = typeof(CodeInstruction).GetField("labels");
    }
}
