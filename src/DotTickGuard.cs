/*
 * Keeps one failing damage-over-time hit from ending the rest of its tick by wrapping the hit
 * inside DotController.EvaluateDotStacksForType in a catch. Apply stores the Harmony instance and
 * the game assembly and subscribes to the global run-start event. The first run start then calls
 * PatchGuard, which checks the method's signature and hands Harmony a transpiler. The transpiler
 * names each instruction with HitShape, lets FindRange locate the TakeDamage call and its loads,
 * and wraps that range so a throw goes to Caught, which records it in the shared FailedHitLog.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace CompatShield
{
    // A damage over time is one hit done every tick for as long as it lasts, and
    // when one failed the rest of that tick went with it, every tick. The hit is
    // held in a catch, so a failure is counted and logged and the tick carries on.
    public static class DotTickGuard
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Set before patching is tried, so later runs never try again, even when that first
        /// attempt failed.
        /// </summary>
        static bool patched;
        static HarmonyLib.Harmony patcher;
        static Assembly game;
        /// <summary>
        /// Kept so DotName can turn the integer Caught receives back into the enum's member name.
        /// </summary>
        static Type dotIndexType;
        /// <summary>
        /// The reason the guard didn't take, or null once the transpiler has wrapped the hit;
        /// PatchGuard reads it as soon as Patch returns.
        /// </summary>
        static string why;

        internal static readonly FailedHitLog Failures = new FailedHitLog("DoT guard", "tick");
        internal static int Total { get { return Failures.Total; } }

        public static void Apply(HarmonyLib.Harmony h, Assembly ror2)
        {
            try
            {
                patcher = h;
                game = ror2;
                var run = ror2.GetType("RoR2.Run");
                var on = run == null ? null : run.GetEvent("onRunStartGlobal", BindingFlags.Public | BindingFlags.Static);
                if (on == null) throw new MissingMemberException("RoR2.Run.onRunStartGlobal not found");
                // If the event's handler type can't bind to OnRunStart, CreateDelegate throws and
                // the catch below logs that the guard isn't applied.
                on.AddEventHandler(null, Delegate.CreateDelegate(on.EventHandlerType,
                    typeof(DotTickGuard).GetMethod("OnRunStart", BindingFlags.Static | BindingFlags.NonPublic)));
            }
            catch (Exception e) { CompatShieldPatcher.Log.LogWarning("DoT guard: can't watch run starts, not applied: " + e.Message); }
        }

        static void OnRunStart(object run)
        {
            if (patched) return;
            patched = true;
            try { PatchGuard(patcher, game.GetType("RoR2.DotController")); }
            catch (Exception e) { CompatShieldPatcher.Log.LogWarning("DoT guard: can't patch DotController, not applied: " + e.Message); }
        }

        // Returns whether it was applied; split out so a test can say whether the
        // toolbox it needs is in a build, and so it can be run again.
        internal static bool PatchGuard(HarmonyLib.Harmony h, Type controller)
        {
            var dotIndex = controller != null ? controller.GetNestedType("DotIndex", Any) : null;
            // The overload is matched by exact parameter types, so a change to DotIndex, the float
            // or the by-ref int leaves this null and the guard stands down.
            var evaluate = dotIndex == null ? null : controller.GetMethod("EvaluateDotStacksForType", Any,
                null, new[] { dotIndex, typeof(float), typeof(int).MakeByRefType() }, null);
            if (evaluate == null || evaluate.IsStatic || evaluate.ReturnType != typeof(void))
            {
                CompatShieldPatcher.Log.LogWarning("DoT guard: DotController.EvaluateDotStacksForType(DotIndex, float, out int) not found (game updated?), not applied");
                return false;
            }
            dotIndexType = dotIndex;
            Failures.BodyType = controller.Assembly.GetType("RoR2.CharacterBody");
            // Only a transpiler run that finds and wraps the hit clears this, so a non-null value
            // after Patch means the guard didn't take.
            why = "the transpiler did not run";
            h.Patch(evaluate, transpiler: new HarmonyMethod(typeof(DotTickGuard).GetMethod("Transpiler", BindingFlags.Static | BindingFlags.NonPublic)));
            if (why != null)
            {
                CompatShieldPatcher.Log.LogWarning("DoT guard: " + why + " in DotController.EvaluateDotStacksForType (game updated?), not applied");
                return false;
            }
            CompatShieldPatcher.Log.LogInfo("DoT guard: one attacker's error no longer ends a damage-over-time tick, so a failing tick can't repeat every physics tick");
            return true;
        }

        // The tick's hit: the victim's health component loaded from this
        // controller, the damage info from a local, and TakeDamage on it.
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            var code = instructions.ToList();
            int start, end;
            // Steps such as "arg0", "local" or "void:TakeDamage" let FindRange match the shape on
            // plain strings, with no IL needed.
            why = FindRange(code.Select(ci => HitShape.StepOf(ci)).ToList(), out start, out end);
            // The three loads push the controller (arg 0), the dot index (arg 1) and the
            // damage-info local, the range's third instruction, to match Caught's parameters after
            // the exception.
            if (why == null)
                why = CatchWrap.WrapRange(code, start, end, generator, typeof(Exception),
                    new[] {
                        new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0),
                        new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1),
                        new CodeInstruction(code[start + 2].opcode, code[start + 2].operand)
                    },
                    typeof(DotTickGuard).GetMethod("Caught", BindingFlags.Static | BindingFlags.Public));
            // When FindRange finds no match, the list goes back as it came in.
            return code;
        }

        // The code before the load has to be a field store or a jump.
        internal static string FindRange(IList<string> steps, out int start, out int end)
        {
            start = end = -1;
            // Both a missing TakeDamage and a repeated one are refused.
            int takeDamage = HitShape.Only(steps, "void:TakeDamage");
            if (takeDamage < 0) return "the damage call isn't the expected shape";
            // Expects ldarg.0, the victimHealthComponent getter, the damage-info local, then
            // TakeDamage; the bound of 3 keeps these lookbacks in range.
            if (takeDamage < 3 || steps[takeDamage - 1] != "local" || steps[takeDamage - 2] != "value:get_victimHealthComponent"
                || steps[takeDamage - 3] != "arg0")
                return "the TakeDamage arguments aren't the expected shape";
            int before = HitShape.Previous(steps, takeDamage - 4);
            if (before < 0 || (steps[before] != "store" && steps[before] != "jump"))
                return "the code before TakeDamage isn't the expected shape";
            if (takeDamage + 1 >= steps.Count) return "nothing after the damage call";
            // Example: store at 4, nop at 5, arg0 at 6, getter at 7, local at 8, TakeDamage at 9,
            // jump at 10. Previous(steps, 5) skips the nop to the store, so start is 6 and end is
            // 9.
            start = takeDamage - 3;
            end = takeDamage;
            return null;
        }

        /// <summary>
        /// The count goes up before describing, so a failure that can't be described is still
        /// counted.
        /// </summary>
        public static void Caught(Exception e, object controller, int dotIndex, object damageInfo)
        {
            Failures.Count();
            try { Failures.Note(e, FailedHitLog.Read(controller, "victimHealthComponent"), FailedHitLog.Read(damageInfo, "attacker"), FailedHitLog.Read(damageInfo, "inflictor"), "DoT " + DotName(dotIndex) + ". "); }
            catch (Exception f) { Failures.CouldNotDescribe(f); }
        }

        static string DotName(int index)
        {
            if (dotIndexType == null) return index.ToString();
            var value = Enum.ToObject(dotIndexType, index);
            // An index with no member in the enum prints as its number.
            return Enum.IsDefined(dotIndexType, value) ? value.ToString() : index.ToString();
        }

        internal static void ResetForTest()
        {
            Failures.ResetForTest();
            // Clears the shared log and the run-start flag so OnRunStart will patch again;
            // dotIndexType and why are left as they are.
            patched = false;
        }
    }
}
