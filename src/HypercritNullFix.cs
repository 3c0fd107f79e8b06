/*
 * Adds a Harmony finalizer to NotHypercrit.Crit.GetEffectiveCount that turns a
 * NullReferenceException into a result of 0. The target is chosen by name, float return and three
 * parameters with float first and bool last. Other exceptions are returned from the finalizer so
 * they still propagate.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CompatShield;

// NotHypercrit (Hypercrit2) computes crit counts in Crit.GetEffectiveCount. When that throws a
// NullReferenceException during a hit, the roll counts as no crit instead of cancelling the hit.
public static class HypercritNullFix
{
    /// <summary>
    /// Counts swallowed exceptions. Only the first logs.
    /// </summary>
    static int swallowed;

    public static void Apply(Harmony h, System.Reflection.Assembly asm)
    {
        try
        {
            var critType = asm.GetType("NotHypercrit.Crit");
            var target = critType?.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                .FirstOrDefault(x => x.Name == "GetEffectiveCount" && x.ReturnType == typeof(float)
                    && x.GetParameters().Length == 3 && x.GetParameters()[0].ParameterType == typeof(float)
                    && x.GetParameters()[2].ParameterType == typeof(bool));
            // No matching overload means the mod's method is left alone and only a warning is
            // logged.
            if (target == null)
            {
                CompatShieldPatcher.Log.LogWarning("Hypercrit2 null fix: NotHypercrit.Crit.GetEffectiveCount(float, CharacterBody, bool) not found (mod updated?), not applied");
                return;
            }
            h.Patch(target, finalizer: new HarmonyMethod(typeof(HypercritNullFix).GetMethod(
                nameof(Finalizer), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)));
            CompatShieldPatcher.Log.LogInfo("Hypercrit2: a crit roll that throws on a hit now counts as no crit instead of cancelling the whole hit");
        }
        catch (Exception e) { CompatShieldPatcher.Log.LogError("Hypercrit2 null fix failed to apply: " + e); }
    }

    internal static Exception Finalizer(Exception __exception, ref float __result)
    {
        // With no exception, __exception is null and fails the type test, so null is returned and
        // the original result stands.
        if (!(__exception is NullReferenceException)) return __exception;
        // 0 stands for no crit. Returning null afterwards tells Harmony the exception is handled.
        __result = 0f;
        if (swallowed++ == 0) CompatShieldPatcher.Log.LogInfo("Hypercrit2: its crit roll threw on a hit; counted as no crit so the hit still lands (shown once)");
        return null;
    }
}
