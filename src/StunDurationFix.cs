/*
 * Keeps SetStateOnHurt.GetModifiedDuration(float, Type) from failing while the instance's
 * buffDurationControllers field is still null. A Harmony prefix steps in only in that case: it
 * fetches the AlterBuffDuration components through the generic GetComponents<T>, stores them in
 * the field and lets the original run. If the lookup fails or returns nothing usable, the prefix
 * returns the given duration unchanged and skips the original. Apply resolves every member by name
 * and checks the types before patching.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MonoMod.Utils;

namespace CompatShield {
    // A hit on a body whose SetStateOnHurt hasn't filled its duration modifiers yet crashed in
    // GetModifiedDuration. The modifiers are looked up early when they can be; otherwise the
    // unmodified duration is used.
    public static class StunDurationFix {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

        /// <summary>
        /// Replaceable by other code in the assembly; by default it is ComponentsOf.
        /// </summary>
        internal static Func<object, Array> FindControllers = ComponentsOf;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static Array ComponentsOf(object setStateOnHurt) {
            var o = setStateOnHurt as UnityEngine.Component;
            // Unity's bool conversion makes a null or destroyed component return null without
            // invoking; otherwise the closed GetComponents<AlterBuffDuration> returns that type's
            // array.
            return o ? (Array)getComponents.Invoke(o, null) : null;
        }

        // resolved by name at Apply, since the game isn't referenced
        static FieldInfo controllers;
        static MethodInfo getComponents;

        public static void Apply(Harmony h, Assembly ror2) {
            try {
                var setState = ror2?.GetType("RoR2.SetStateOnHurt");
                var alter = ror2?.GetType("RoR2.AlterBuffDuration");
                controllers = setState?.GetField("buffDurationControllers", Any);
                var method = setState?.GetMethod("GetModifiedDuration", Any, null, new[] { typeof(float), typeof(Type) }, null);
                // The first public instance generic GetComponents with no parameters is taken and
                // closed over AlterBuffDuration.
                getComponents = alter == null ? null
                    : typeof(UnityEngine.Component).GetMethods(BindingFlags.Instance | BindingFlags.Public).FirstOrDefault(m => m.Name == "GetComponents"
                        && m.IsGenericMethodDefinition && m.GetParameters().Length == 0)?.MakeGenericMethod(alter);
                // The field must be exactly an AlterBuffDuration array so the array from
                // GetComponents can be stored in it, and the return type must be float so __result
                // fits.
                if (controllers == null || alter == null || controllers.FieldType != alter.MakeArrayType() || method == null || method.ReturnType != typeof(float) || getComponents == null)
                {
                    CompatShieldPatcher.Log.LogWarning("Stun duration fix: expected game members not found, not applied");
                    return;
                }
                h.Patch(method, new HarmonyMethod(typeof(StunDurationFix).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
                CompatShieldPatcher.Log.LogInfo("Freeze/stun: hits on a body that has only just spawned no longer crash (and lose the kill)");
            } catch (Exception e) {
                CompatShieldPatcher.Log.LogError("Stun duration fix failed to apply: " + e);
            }
        }

        static int filled, unmodified, lookupErrors;

        /// <summary>
        /// Harmony injects ___buffDurationControllers as the field's current value, binds duration
        /// to the original's parameter of that name, and uses __result as the return value.
        /// </summary>
        static bool Prefix(object __instance, object ___buffDurationControllers, float duration, ref float __result) {
            // Once the field is filled, the original runs untouched.
            if (___buffDurationControllers != null) return true;
            bool found = false;
            try {
                var components = FindControllers(__instance);
                // Only an array of the field's own type is stored. An empty array also counts, so
                // the field is no longer null afterwards and later calls take the early return.
                if (components != null && controllers.FieldType.IsInstanceOfType(components)) {
                    controllers.SetValue(__instance, components);
                    found = true;
                }
            } catch (Exception e) {
                // The inner try keeps a failure while logging from escaping the prefix.
                try {
                    if (lookupErrors++ == 0) {
                        CompatShieldPatcher.Log.LogError("Freeze/stun: couldn't look up a body's duration modifiers, used the unmodified duration (logged once): " + e);
                    }
                } catch { }
            }
            if (found) {
                try {
                    if (filled++ == 0) {
                        CompatShieldPatcher.Log.LogInfo("Freeze/stun: set up a just-spawned body's duration modifiers early so the hit could finish (shown once)");
                    }
                } catch { }
                return true;
            }
            // Fallback: the result is the input duration, so a duration of 2.0 returns 2.0, and
            // returning false skips the original.
            __result = duration;
            try {
                if (unmodified++ == 0) {
                    CompatShieldPatcher.Log.LogInfo("Freeze/stun: used the unmodified duration for a body that wasn't set up yet (shown once)");
                }
            } catch { }
            return false;
        }
    }
}
