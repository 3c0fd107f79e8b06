/*
 * Adds null checks to one method of another assembly by rewriting its IL with Harmony, waiting
 * until the first run starts. Apply keeps the Harmony instance and the mod assembly in static
 * fields and subscribes OnRunStart to the game's static run-start event, and OnRunStart calls
 * Patch only once. Patch finds the method and passes it to Transpiler. Transpiler looks for
 * exactly one known instruction sequence and inserts a guard after the skill locator read and
 * after the primary skill read. It reports success back through the shared matched flag, which
 * Patch reads right after patching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;

namespace CompatShield
{
    // Smite Items' ApplyDaggerAttackSpeedBuff reads skillLocator.primary.skillDef with no null guard, so a body with
    // no skill locator or no primary skill threw. The transpiler adds null checks that branch to the method's own
    // exit instead.
    public static class DaggerOfFrenzyFix
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        const string TypeName = "Smite_Items.Equipment.DaggerOfFrenzy";
        const string MethodName = "ApplyDaggerAttackSpeedBuff";

        static Harmony harmony;
        static Assembly mod;
        static bool tried;
        /// <summary>
        /// Patch clears this and only Transpiler sets it, when it actually edits the IL, so the
        /// success message appears only after a real edit.
        /// </summary>
        static bool matched;

        static System.Collections.IList LabelsOf(CodeInstruction ci)
        {
            // Reads CodeInstruction's labels field by reflection as a plain list, so a label can
            // be appended while the labels already on the instruction are kept.
            return (System.Collections.IList)labelsField.GetValue(ci);
        }

        public static void Apply(Harmony h, Assembly smite, Assembly ror2)
        {
            harmony = h;
            mod = smite;

            try
            {
                EventInfo ev = ror2.GetType("RoR2.Run")?.GetEvent("onRunStartGlobal", BindingFlags.Public | BindingFlags.Static);
                if (ev == null)
                {
                    throw new MissingMemberException("RoR2.Run.onRunStartGlobal not found");
                }
                // OnRunStart takes an object, so it binds only if the event's handler passes a
                // single reference-type argument. Otherwise CreateDelegate throws and the warning
                // below is logged.
                ev.AddEventHandler(null, Delegate.CreateDelegate(ev.EventHandlerType,
                    typeof(DaggerOfFrenzyFix).GetMethod(nameof(OnRunStart), Any)));
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogWarning("Dagger of Frenzy guard: can't watch run starts, not applied: " + e.Message);
            }
        }

        static void OnRunStart(object run)
        {
            if (tried)
            {
                return;
            }
            tried = true;
            Patch(harmony, mod);
        }

        internal static void Patch(Harmony h, Assembly asm)
        {
            try
            {
                MethodInfo m = asm.GetType(TypeName)?.GetMethod(MethodName, Any);
                if (m == null)
                {
                    CompatShieldPatcher.Log.LogWarning("Dagger of Frenzy guard: ApplyDaggerAttackSpeedBuff not found (mod updated?), not applied");
                    return;
                }

                matched = false;
                h.Patch(m, transpiler: new HarmonyMethod(typeof(DaggerOfFrenzyFix).GetMethod(nameof(Transpiler), Any)));

                if (matched)
                {
                    CompatShieldPatcher.Log.LogInfo("Smite Items: Dagger of Frenzy no longer breaks skills on bodies with no skill locator or primary skill");
                }
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogError("Dagger of Frenzy guard: failed to apply: " + e);
            }
        }

        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            var code = instructions.ToList();

            int hit = -1, hits = 0;
            // Stopping six short of the end keeps c[i + 6] in IsShape in range. Every matching
            // start is counted, not just the first.
            for (int i = 0; i + 6 < code.Count; i++)
            {
                if (IsShape(code, i))
                {
                    hit = i;
                    hits++;
                }
            }

            // one site in one method: anything else means the method changed shape and the edit is refused
            if (hits != 1)
            {
                CompatShieldPatcher.Log.LogWarning(
                    $"Dagger of Frenzy guard: expected one primary skill check, found {hits} (mod updated?), not applied");
                return code;
            }

            // The brfalse target is where the code goes when the two skill defs differ. Both
            // guards reuse it as the jump for a null value.
            object bail = code[hit + 6].operand;

            // when skillLocator is not null, continue to the primary lookup
            Label locatorNext = generator.DefineLabel();
            // when primary is not null, continue to get_skillDef
            Label primaryNext = generator.DefineLabel();

            // The labels go on the original primary read and get_skillDef call. After the inserts
            // these sit right after each guard, so a non-null value carries on where it always
            // ran.
            LabelsOf(code[hit + 1]).Add(locatorNext);
            LabelsOf(code[hit + 2]).Add(primaryNext);

            // The later index is filled first so the earlier one still names the same instruction.
            // With hit = 10, a guard goes in at 12 and then at 11. Doing 11 first would move the
            // primary read to 15 and put the second guard between the first guard's Dup and
            // Brtrue.
            code.InsertRange(hit + 2, Guard(primaryNext, bail));
            code.InsertRange(hit + 1, Guard(locatorNext, bail));

            matched = true;
            return code;
        }

        // a non-null value on the stack continues at `next`; a null one is dropped and branches to the bail label
        static CodeInstruction[] Guard(object next, object bail)
        {
            return new CodeInstruction[]
            {
                new CodeInstruction(OpCodes.Dup),
                new CodeInstruction(OpCodes.Brtrue, next),
                new CodeInstruction(OpCodes.Pop),
                new CodeInstruction(OpCodes.Br, bail),
            };
        }

        // `get_skillLocator() .primary .get_skillDef() == this.<skillDef>` followed by brfalse
        static bool IsShape(List<CodeInstruction> c, int i)
        {
            return Named(c[i], "get_skillLocator")
                && (Named(c[i + 1], "primary") || Named(c[i + 1], "get_primary"))
                && Named(c[i + 2], "get_skillDef")
                && c[i + 3].opcode.Name.StartsWith("ldarg")
                && Named(c[i + 4], "get_skillDef")
                && Named(c[i + 5], "op_Equality")
                && (c[i + 6].opcode == OpCodes.Brfalse || c[i + 6].opcode == OpCodes.Brfalse_S);
        }

        static bool Named(CodeInstruction ci, string name)
        {
            MemberInfo m = ci.operand as MemberInfo;
            return m != null && m.Name == name;
        }

        static readonly FieldInfo labelsField = typeof(CodeInstruction).GetField("labels");
    }
}
