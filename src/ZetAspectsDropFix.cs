using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;

namespace CompatShield
{
    /// <summary>
    /// ZetAspects' EarlyDropChanceHook reads the inventory's current equipment index into a local, and further on it looks
    /// up GetEquipmentDef(body.equipmentSlot.equipmentIndex). That lookup crashes the hook on an elite kill whose victim has
    /// no equipment slot.
    ///
    /// The transpiler swaps the body's equipment slot lookup for the local that already holds the inventory's equipment
    /// index, so GetEquipmentDef gets that value instead. If the IL already hands that local to GetEquipmentDef, the
    /// version counts as fixed and is left unchanged.
    /// </summary>
    public static class ZetAspectsDropFix
    {
        /// <summary>
        /// Written by Transpiler while h.Patch runs, and read by Apply right after Patch returns.
        /// </summary>
        private static bool matched;
        private static bool alreadyFixed;

        /// <summary>Finds the EarlyDropChanceHook lambda in ZetAspects' DropHooks.</summary>
        public static MethodInfo FindHook(Assembly zetAspects)
        {
            try
            {
                // The lambda is looked up in the nested type DropHooks+<>c. If that type is absent
                // the result is null, which Apply reports as not found.
                Type hooks = zetAspects.GetType("TPDespair.ZetAspects.DropHooks+<>c");
                // Only the first instance method whose name starts with <EarlyDropChanceHook> and
                // that takes exactly three parameters is taken.
                return hooks?.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name.StartsWith("<EarlyDropChanceHook>") && m.GetParameters().Length == 3);
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogError("ZetAspects drop fix: couldn't look up the hook: " + e);
                return null;
            }
        }

        public static void Apply(Harmony h, MethodInfo hook)
        {
            if (hook == null)
            {
                CompatShieldPatcher.Log.LogWarning("ZetAspects drop fix: EarlyDropChanceHook not found, not applied");
                return;
            }

            try
            {
                // Cleared before patching, so a result from an earlier Apply can't be reported for
                // this one.
                matched = alreadyFixed = false;
                h.Patch(hook, transpiler: new HarmonyMethod(typeof(ZetAspectsDropFix).GetMethod("Transpiler", BindingFlags.NonPublic | BindingFlags.Static)));

                // matched is checked first because one run can mark a read as already fixed and
                // still rewrite a later one.
                if (matched)
                    CompatShieldPatcher.Log.LogInfo("ZetAspects: elite kills without an equipment slot no longer crash its drop hook");
                else if (alreadyFixed)
                    CompatShieldPatcher.Log.LogInfo("ZetAspects: this version already fixes the slotless-elite kill crash, nothing to change");
                else CompatShieldPatcher.Log.LogWarning("ZetAspects drop fix: unexpected IL (maybe a newer ZetAspects), left unchanged");
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogError("ZetAspects drop fix failed to apply: " + e);
            }
        }

        /// <summary>
        /// Matches by method name and the declaring type's simple name only, so any overload or
        /// namespace passes.
        /// </summary>
        private static bool Calls(CodeInstruction ci, string type, string method)
        {
            if (ci.opcode != OpCodes.Call && ci.opcode != OpCodes.Callvirt) return false;
            return ci.operand is MethodInfo m && m.Name == method && m.DeclaringType?.Name == type;
        }

        /// <summary>
        /// A single instruction that pushes one local or argument and pops nothing. ldloca and
        /// ldarga are not accepted.
        /// </summary>
        private static bool IsSimpleLoad(CodeInstruction ci) =>
            ci.opcode == OpCodes.Ldloc_0 || ci.opcode == OpCodes.Ldloc_1 || ci.opcode == OpCodes.Ldloc_2 || ci.opcode == OpCodes.Ldloc_3
            || ci.opcode == OpCodes.Ldloc_S || ci.opcode == OpCodes.Ldloc
            || ci.opcode == OpCodes.Ldarg_S || ci.opcode == OpCodes.Ldarg
            || ci.opcode == OpCodes.Ldarg_0 || ci.opcode == OpCodes.Ldarg_1 || ci.opcode == OpCodes.Ldarg_2 || ci.opcode == OpCodes.Ldarg_3;

        /// <summary>
        /// Short forms such as ldloc.0 carry a null operand, so two nulls count as equal. Long
        /// forms may hold different LocalBuilder objects for the same slot.
        /// </summary>
        private static bool SameLocal(object a, object b)
        {
            if (Equals(a, b)) return true;
            return a is LocalBuilder x && b is LocalBuilder y && x.LocalIndex == y.LocalIndex;
        }

        /// <summary>
        /// Maps a store to the load of the same local. Any other instruction gives null.
        /// </summary>
        private static (OpCode op, object operand)? LoadFor(CodeInstruction st)
        {
            if (st.opcode == OpCodes.Stloc_0) return (OpCodes.Ldloc_0, null);
            if (st.opcode == OpCodes.Stloc_1) return (OpCodes.Ldloc_1, null);
            if (st.opcode == OpCodes.Stloc_2) return (OpCodes.Ldloc_2, null);
            if (st.opcode == OpCodes.Stloc_3) return (OpCodes.Ldloc_3, null);
            if (st.opcode == OpCodes.Stloc_S) return (OpCodes.Ldloc_S, st.operand);
            if (st.opcode == OpCodes.Stloc) return (OpCodes.Ldloc, st.operand);
            return null;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            int fixedAt = -1;
            // Stops at the first rewrite. The bound i + 1 < Count keeps code[i + 1] in range.
            for (int i = 0; i + 1 < code.Count && fixedAt < 0; i++)
            {
                // x = ...currentEquipmentIndex;
                if (!Calls(code[i], "Inventory", "get_currentEquipmentIndex")) continue;
                var load = LoadFor(code[i + 1]);
                if (load == null) continue;                      // not stored into a plain local: look on

                // Scans at most 21 instructions past the store; for example, i = 10 gives j =
                // 12..32. The bound j + 3 < Count keeps code[j + 3] in range.
                for (int j = i + 2; j + 3 < code.Count && j <= i + 22; j++)
                {
                    // GetEquipmentDef(x): this version already looks up the inventory's index, don't patch it
                    if (code[j].opcode == load.Value.op && SameLocal(code[j].operand, load.Value.operand)
                        && Calls(code[j + 1], "EquipmentCatalog", "GetEquipmentDef"))
                    {
                        // This break only ends the inner scan, and the outer loop goes on to later
                        // currentEquipmentIndex reads.
                        alreadyFixed = true;
                        break;
                    }

                    // GetEquipmentDef(body.equipmentSlot.equipmentIndex);  (the crashing lookup)
                    if (IsSimpleLoad(code[j]) && Calls(code[j + 1], "CharacterBody", "get_equipmentSlot")
                        && Calls(code[j + 2], "EquipmentSlot", "get_equipmentIndex") && Calls(code[j + 3], "EquipmentCatalog", "GetEquipmentDef"))
                    {
                        // Load x instead of the body and drop the two slot calls, so GetEquipmentDef gets the inventory's index.
                        // The instruction count stays the same, so no label moves.
                        code[j].opcode = load.Value.op;
                        // Stack check: the body load, get_equipmentSlot and get_equipmentIndex
                        // together leave one value. One local load plus two Nops also leave one,
                        // so GetEquipmentDef still finds exactly one argument.
                        code[j].operand = load.Value.operand;
                        code[j + 1].opcode = OpCodes.Nop; code[j + 1].operand = null;
                        code[j + 2].opcode = OpCodes.Nop; code[j + 2].operand = null;
                        fixedAt = j;
                        break;
                    }
                }
            }
            // matched and alreadyFixed can both be true, and Apply then reports matched.
            matched = fixedAt >= 0;
            return code;
        }
    }
}
