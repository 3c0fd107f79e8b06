using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using UnityEngine;

namespace CompatShield
{
    // LinearDamage's FocusCrystal.RemoveVanilla hook expects the vanilla item count right
    // after the Focus Crystal load. When other mods' code sits in between, this prefix walks
    // past that code to the count call and replaces its result with zero. That way the
    // vanilla bonus doesn't count on top of the mod's own.
    public static class LinearDamageFix
    {
        private const System.Reflection.BindingFlags Any = System.Reflection.BindingFlags.Public
            | System.Reflection.BindingFlags.NonPublic
            | System.Reflection.BindingFlags.Instance
            | System.Reflection.BindingFlags.Static;

        private const string FocusCrystalType = "LinearDamage.Tweaks.Items.FocusCrystal";
        /// <summary>
        /// Caps how many instructions after the load are searched for the count call. A longer
        /// insertion leaves the mod's hook unchanged.
        /// </summary>
        private const int MaxInserted = 40;

        public static void Apply(Harmony h, Assembly asm)
        {
            try
            {
                // Only the overload taking an ILContext is patched, so the prefix sees the same IL
                // the mod's hook is about to edit.
                var mi = asm.GetType(FocusCrystalType)?.GetMethod("RemoveVanilla", Any, null,
                    new[] { typeof(ILContext) }, null);
                if (mi == null)
                {
                    CompatShieldPatcher.Log.LogWarning("LinearDamage fix: FocusCrystal.RemoveVanilla not found "
                        + "(mod updated?), not applied");
                    return;
                }
                h.Patch(mi, prefix: new HarmonyMethod(
                    typeof(LinearDamageFix).GetMethod(nameof(Prefix), Any)));
                CompatShieldPatcher.Log.LogInfo("LinearDamage: Focus Crystal's vanilla bonus will be removed "
                    + "even with other mods' code in that line");
            }
            catch (System.Exception e)
            {
                CompatShieldPatcher.Log.LogError("LinearDamage fix: failed to apply: " + e);
            }
        }

        // the static load of Items.NearbyDamageBonus
        private static bool IsFocusCrystalLoad(Instruction i)
        {
            // Matching is by names only, so any class named Items with this field counts.
            if (i.OpCode == OpCodes.Ldsfld
                && i.Operand is Mono.Cecil.FieldReference f
                && f.Name == "NearbyDamageBonus"
                && f.DeclaringType.Name == "Items")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reaching another item's load means the walk has left Focus Crystal's code. Stopping
        /// there keeps a different item's count from being zeroed.
        /// </summary>
        private static bool IsAnyItemLoad(Instruction i) =>
            i.OpCode == OpCodes.Ldsfld
            && i.Operand is Mono.Cecil.FieldReference f && f.DeclaringType.Name == "Items";

        private static bool IsCountCall(Instruction i)
        {
            if ((i.OpCode == OpCodes.Callvirt || i.OpCode == OpCodes.Call)
                && i.Operand is Mono.Cecil.MethodReference m
                && m.Name == "GetItemCountEffective"
                && m.DeclaringType.FullName == "RoR2.Inventory")
            {
                return true;
            }
            return false;
        }

        // straight-line code: instructions that fall through, and calls; any branch,
        // return or throw ends the walk
        private static bool IsPlainCode(Instruction i) =>
            i.OpCode.FlowControl == Mono.Cecil.Cil.FlowControl.Next
            || i.OpCode.FlowControl == Mono.Cecil.Cil.FlowControl.Call;

        internal static bool Prefix(ILContext il)
        {
            try
            {
                var cursor = new ILCursor(il);
                // Only the first load is handled, and the cursor stops just past it.
                if (!cursor.TryGotoNext(MoveType.After, IsFocusCrystalLoad))
                {
                    return true;
                }
                // the count call right after the load: the mod's own hook handles it
                if (cursor.Next != null && IsCountCall(cursor.Next))
                {
                    return true;
                }
                for (var i = 0; i < MaxInserted && cursor.Next != null; i++)
                {
                    var next = cursor.Next;
                    if (IsCountCall(next))
                    {
                        cursor.Index++; // past the count call
                        // The int result is replaced, so the stack depth stays the same. A count
                        // of 3 becomes 0 for the code after it.
                        cursor.Emit(OpCodes.Pop); // drop the vanilla count
                        cursor.Emit(OpCodes.Ldc_I4_0); // no vanilla bonus in its place
                        Once("done", "LinearDamage: removed vanilla Focus Crystal past other "
                            + "mods' code, so it no longer counts twice");
                        // Returning false skips the mod's own RemoveVanilla, since the removal is
                        // already done.
                        return false;
                    }
                    // The walk stops at a branch, return or throw, so it never continues past a
                    // point where control can jump in or leave.
                    if (IsAnyItemLoad(next) || !IsPlainCode(next))
                    {
                        break;
                    }
                    cursor.Index++; // a skip, not a patch (move-only cursor)
                }
                Once("shape", "LinearDamage fix: the code around Focus Crystal isn't the "
                    + "expected shape; the mod's own hook runs unchanged");
            }
            catch (System.Exception e)
            {
                Once("error", "LinearDamage fix: the Focus Crystal hook failed: " + e.Message);
            }
            // Every path except a successful edit lets the mod's hook run.
            return true;
        }

        private static void Once(string key, string message)
        {
            if (!logged.Add(key))
            {
                return;
            }
            if (key == "done")
            {
                CompatShieldPatcher.Log.LogInfo(message);
            }
            else
            {
                CompatShieldPatcher.Log.LogWarning(message);
            }
        }

        private static readonly HashSet<string> logged = new HashSet<string>();
    }
}
