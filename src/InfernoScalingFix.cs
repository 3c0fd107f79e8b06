using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;
using OpCodes = System.Reflection.Emit.OpCodes;
using FlowControl = System.Reflection.Emit.FlowControl;

namespace CompatShield
{
    // Two fixes for Inferno (Skill_Misc), meant to be applied right after it patches:
    //   1. Level and Difficulty Boost (Enemy Skill Level Scaling) looked only at RoR2.Run.levelCap and
    //      skipped any level cap another mod already set - with RiskyTweaks' Raise Level Cap those
    //      enemies stayed a level low.
    //   2. Enemy Cooldown Reduction Scaling added its per-stage bonus to the arguments' cooldownMultAdd (the
    //      haste pool, which makes skills cast SLOWER) instead of cooldownReductionMultAdd, so enemy
    //      cooldowns grew a little more each stage. The transpiler redirects that write to
    //      allSkills.cooldownReductionMultAdd (value copied, effect flipped).
    public static class InfernoScalingFix
    {
        /// <summary>
        /// Each fix is tried on its own. Any failure is logged and never thrown to the caller.
        /// </summary>
        public static void Apply(Harmony h, Assembly inferno, bool boostFix, bool cooldownFix)
        {
            try
            {
                Type hooks = inferno.GetType("Inferno.Skill_Misc.Hooks");
                if (hooks == null)
                {
                    CompatShieldPatcher.Log.LogWarning(
                        "Inferno scaling fix: Inferno.Skill_Misc.Hooks not found (mod updated?), not applied");
                    return;
                }
                if (boostFix) PatchBoostMatch(h, hooks);
                if (cooldownFix) PatchCooldown(h, hooks);
            }
            catch (Exception ex) { CompatShieldPatcher.Log.LogError("Inferno scaling fix failed to apply: " + ex); }
        }

        private static readonly FieldInfo labelsField = typeof(CodeInstruction).GetField("labels");

        private const BindingFlags Any =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        private static HarmonyMethod M(string name)
            => new HarmonyMethod(typeof(InfernoScalingFix).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));

        // ---- 1: Level and Difficulty Boost looks at another mod's level cap too ----
        private static bool matchedOther;

        private static void PatchBoostMatch(Harmony h, Type hooks)
        {
            try
            {
                List<MethodInfo> preds = hooks.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
                    .SelectMany(MethodsOf)
                    .Where(IsAmbientPredicate).ToList();
                // Zero or several candidates mean the shape is unknown, so nothing is patched
                // rather than picking one.
                if (preds.Count != 1)
                {
                    CompatShieldPatcher.Log.LogWarning(
                        "Inferno scaling fix: expected one Ambient match predicate, found " + preds.Count
                        + " (maybe a newer Inferno), Level and Difficulty Boost left unchanged");
                    return;
                }
                h.Patch(preds[0], postfix: M(nameof(MatchPostfix)));
                CompatShieldPatcher.Log.LogInfo(
                    "Inferno: Level and Difficulty Boost will also find a level cap another mod put in"
                    + " (RiskyTweaks' Raise Level Cap), so it reaches monster level again");
            }
            catch (Exception ex) { CompatShieldPatcher.Log.LogError("Inferno scaling fix for the Level and Difficulty Boost failed to apply: " + ex); }
        }

        private static IEnumerable<MethodInfo> MethodsOf(Type t)
        {
            try { return t.GetMethods(Any | BindingFlags.DeclaredOnly); }
            catch { return new MethodInfo[0]; }
        }

        // Closure predicate shape: compiler-named method taking a Cecil instruction,
        // returning bool (Ambient's LINQ First).
        private static bool IsAmbientPredicate(MethodInfo m)
        {
            try
            {
                // The name prefix ties the lambda to Ambient. The single Instruction parameter and
                // bool return rule out the other lambdas there.
                if (!m.Name.StartsWith("<Ambient>b__") || m.ReturnType != typeof(bool)) return false;
                var ps = m.GetParameters();
                return ps.Length == 1 && ps[0].ParameterType == typeof(Instruction);
            }
            catch { return false; }
        }

        /// <summary>
        /// This only ever turns a miss into a match, never the reverse. A missing argument, or one
        /// that isn't a Cecil Instruction, leaves the result alone.
        /// </summary>
        private static void MatchPostfix(object[] __args, ref bool __result)
        {
            try
            {
                if (__result || __args == null || __args.Length < 1) return;
                if (!IsOtherLevelCapRead(__args[0] as Instruction)) return;
                __result = true;
                // Logged once per session, because the flag is never reset.
                if (!matchedOther)
                {
                    matchedOther = true;
                    CompatShieldPatcher.Log.LogInfo(
                        "Inferno: Level and Difficulty Boost applied in front of another mod's level cap (shown once)");
                }
            }
            catch { }
        }

        // A static-field read that matches Run.levelCap by name but isn't it (other mods keep
        // their own static levelCap fields).
        public static bool IsOtherLevelCapRead(Instruction x)
        {
            // Matches only a static-field load whose name ends in levelCap (any case), declared
            // outside RoR2.Run and typed int or float.
            if (x == null || x.OpCode != Mono.Cecil.Cil.OpCodes.Ldsfld || !(x.Operand is FieldReference r)) return false;
            if (!r.Name.EndsWith("levelCap", StringComparison.OrdinalIgnoreCase)) return false;
            if (r.DeclaringType?.FullName == "RoR2.Run") return false;
            var mt = r.FieldType.MetadataType;
            return mt == MetadataType.Int32 || mt == MetadataType.Single;
        }

        // ---- 2: cooldown scaling ----
        internal static int Swapped;

        private static void PatchCooldown(Harmony h, Type hooks)
        {
            try
            {
                MethodInfo target = hooks.GetMethod("RecalculateStatsAPI_GetStatCoefficients", Any);
                if (target == null)
                {
                    CompatShieldPatcher.Log.LogWarning(
                        "Inferno scaling fix: Hooks.RecalculateStatsAPI_GetStatCoefficients not found, cooldown"
                        + " scaling left unchanged");
                    return;
                }
                // Harmony runs the transpiler inside Patch, so the counter is reset first and read
                // right after. Only exactly one rewrite counts as success; zero means the method
                // runs unchanged.
                Swapped = 0;
                h.Patch(target, transpiler: M(nameof(CooldownTranspiler)));
                if (Swapped == 1)
                {
                    CompatShieldPatcher.Log.LogInfo(
                        "Inferno: Enemy Cooldown Reduction Scaling now shortens enemy cooldowns each stage (it lengthened them)");
                }
                else
                {
                    CompatShieldPatcher.Log.LogWarning(
                        "Inferno scaling fix: unexpected IL in Hooks.RecalculateStatsAPI_GetStatCoefficients"
                        + " (maybe a newer Inferno), cooldown scaling left unchanged");
                }
            }
            catch (Exception ex) { CompatShieldPatcher.Log.LogError("Inferno scaling fix for cooldown scaling failed to apply: " + ex); }
        }

        // The statement is "args.cooldownMultAdd += <bonus>": the bonus computation
        // lies between "Dup + Ldfld cooldownMultAdd" and the "Stfld cooldownMultAdd". If that stretch is
        // short (<=12 instructions), label-free and free of branches, an "Ldflda allSkills" goes in
        // front of the Dup and both field accesses are retyped to cooldownReductionMultAdd. If the IL
        // ever differs, it's left unchanged (logged above).
        private static IEnumerable<CodeInstruction> CooldownTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList();
            // Only the first Ldfld of cooldownMultAdd declared on StatHookEventArgs is considered.
            int start = list.FindIndex(ci =>
                ci.opcode == OpCodes.Ldfld && ci.operand is FieldInfo f && f.Name == "cooldownMultAdd"
                && f.DeclaringType?.Name == "StatHookEventArgs");
            // A label on the Dup or the load would let a jump land past the inserted Ldflda, so
            // either one stops the rewrite. start < 2 also stops it.
            if (start < 2 || list[start - 1].opcode != OpCodes.Dup || HasLabels(list[start - 1]) || HasLabels(list[start]))
                return list;
            var multAdd = (FieldInfo)list[start].operand;
            int end = list.FindIndex(start + 1, ci =>
                ci.opcode == OpCodes.Stfld && ci.operand is FieldInfo f && f.Name == multAdd.Name
                && f.DeclaringType == multAdd.DeclaringType);
            if (end < 0 || end > start + 12) return list;
            // A branch, a label, or another Stfld or Dup inside the stretch would mean the Stfld
            // found may not close this statement.
            for (int i = start + 1; i < end; i++)
                if (HasLabels(list[i]) || list[i].opcode.FlowControl == FlowControl.Branch
                    || list[i].opcode.FlowControl == FlowControl.Cond_Branch
                    || list[i].opcode == OpCodes.Stfld || list[i].opcode == OpCodes.Dup)
                    return list;
            FieldInfo allSkills = multAdd.DeclaringType.GetField("allSkills", Any);
            FieldInfo reduction = allSkills?.FieldType.GetField("cooldownReductionMultAdd", Any);
            // Ldflda only gives a usable address into a value-type field, and the stored value
            // must stay a float. Any other shape leaves the IL as it was.
            if (allSkills == null || !allSkills.FieldType.IsValueType
                || reduction == null || reduction.FieldType != typeof(float))
                return list;               // shapes we doubt: don't rewrite
            // Both operands are retyped before the insert, because inserting at start - 1 shifts
            // start and end up by one.
            list[start].operand = reduction;
            list[end].operand = reduction;
            // The Ldflda goes in front of the Dup so the duplicated value is the address of
            // allSkills. The read and the Stfld then both act on that struct in place, not on a
            // copy.
            list.Insert(start - 1, new CodeInstruction(OpCodes.Ldflda, allSkills));
            Swapped++;
            return list;
        }

        private static bool HasLabels(CodeInstruction ci) => ((System.Collections.IList)labelsField.GetValue(ci)).Count > 0;
    }
}
