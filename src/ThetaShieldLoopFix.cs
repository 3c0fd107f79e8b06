/*
 * Stops a shield-casting state from failing again and again: when a cast on the authority ends
 * without a shield, it backs off the body's primary skill. Apply stores the Harmony instance and
 * both assemblies, then subscribes OnRunStart to the game's static run-start event. The first run
 * start calls Patch, which resolves every needed member into static fields and patches the state's
 * OnEnter and OnExit. EnterPostfix marks a failed state in a weak table and calls BackOff, and
 * ExitPrefix then skips the original OnExit for any marked state. The Real* helpers reach the game
 * objects through the cached members.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CompatShield
{
    // Sandswept's CastShield state can fail to create its shield and then re-enter on the next tick, over and over.
    // When a cast fails on the authority, the primary skill's stock is taken back and its recharge is moved so the
    // next attempt comes after RetrySeconds, and the state's OnExit is skipped.
    public static class ThetaShieldLoopFix
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        const string StateName = "Sandswept.Enemies.ThetaConstruct.CastShield";

        // delay before a failed cast may be tried again
        internal const float RetrySeconds = 1f;

        static readonly object Marker = new object();
        /// <summary>
        /// Keyed by the state object and held weakly, so entries disappear with their states. Only
        /// whether a key is present matters; the value is always Marker.
        /// </summary>
        static readonly ConditionalWeakTable<object, object> failed = new ConditionalWeakTable<object, object>();

        static Harmony harmony;
        static Assembly mod;
        static Assembly game;
        /// <summary>
        /// Set before the first Patch call, so later run starts don't patch again.
        /// </summary>
        static bool tried;
        static bool loggedFirst;
        static bool loggedError;

        static FieldInfo shieldField;
        static FieldInfo primaryField;
        static PropertyInfo authorityProp;
        static PropertyInfo locatorProp;
        static PropertyInfo cooldownProp;
        static PropertyInfo stopwatchProp;
        static MethodInfo deductStock;

        // the three steps the patch takes on the state, replaceable so the logic can run without the game
        internal static Func<object, bool> IsAuthority = RealIsAuthority;
        internal static Func<object, bool> HasShield = RealHasShield;
        internal static Action<object> BackOff = RealBackOff;

        public static void Apply(Harmony h, Assembly sandswept, Assembly ror2)
        {
            harmony = h;
            mod = sandswept;
            game = ror2;

            try
            {
                EventInfo ev = ror2.GetType("RoR2.Run")?.GetEvent("onRunStartGlobal", BindingFlags.Public | BindingFlags.Static);
                if (ev == null)
                {
                    throw new MissingMemberException("RoR2.Run.onRunStartGlobal not found");
                }
                ev.AddEventHandler(null, Delegate.CreateDelegate(ev.EventHandlerType,
                    typeof(ThetaShieldLoopFix).GetMethod(nameof(OnRunStart), Any)));
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogWarning("Theta shield loop fix: can't watch run starts, not applied: " + e.Message);
            }
        }

        static void OnRunStart(object run)
        {
            if (tried)
            {
                return;
            }
            tried = true;
            Patch(harmony, mod, game);
        }

        internal static void Patch(Harmony h, Assembly asm, Assembly ror2)
        {
            try
            {
                Type t = asm.GetType(StateName);
                // DeclaredOnly limits the lookup to methods the state type declares itself. If
                // either OnEnter or OnExit is only inherited, it comes back null and the fix is
                // not applied.
                MethodInfo enter = t?.GetMethod("OnEnter", Any | BindingFlags.DeclaredOnly);
                MethodInfo exit = t?.GetMethod("OnExit", Any | BindingFlags.DeclaredOnly);

                shieldField = t?.GetField("shieldInstance", Any);
                authorityProp = t?.GetProperty("isAuthority", Any);
                locatorProp = t?.GetProperty("skillLocator", Any);

                Type locator = ror2?.GetType("RoR2.SkillLocator");
                primaryField = locator?.GetField("primary", Any);

                Type skillType = ror2?.GetType("RoR2.GenericSkill");
                // The int parameter picks the DeductStock overload that RealBackOff calls with a
                // count of 1.
                deductStock = skillType?.GetMethod("DeductStock", Any, null, new[] { typeof(int) }, null);
                cooldownProp = skillType?.GetProperty("cooldownRemaining", Any);
                stopwatchProp = skillType?.GetProperty("rechargeStopwatch", Any);

                // All nine members must be found, because the Real* helpers use them without null
                // checks.
                if (enter == null || exit == null || shieldField == null || authorityProp == null || locatorProp == null || primaryField == null || deductStock == null || cooldownProp == null || stopwatchProp == null)
                {
                    CompatShieldPatcher.Log.LogWarning("Theta shield loop fix: CastShield or a skill member not found (mod updated?), not applied");
                    return;
                }

                h.Patch(enter, postfix: new HarmonyMethod(typeof(ThetaShieldLoopFix).GetMethod(nameof(EnterPostfix), Any)));
                h.Patch(exit, prefix: new HarmonyMethod(typeof(ThetaShieldLoopFix).GetMethod(nameof(ExitPrefix), Any)));

                CompatShieldPatcher.Log.LogInfo("Sandswept: a Theta Construct's failed shield cast now retries after " + RetrySeconds + " s instead of every tick");
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogError("Theta shield loop fix: failed to apply: " + e);
            }
        }

        /// <summary>
        /// Runs after the original OnEnter, so shieldInstance already holds whatever the cast
        /// produced.
        /// </summary>
        static void EnterPostfix(object __instance)
        {
            try
            {
                // a non-authority doesn't cast, and one with a shield is fine
                if (!IsAuthority(__instance) || HasShield(__instance))
                {
                    return;
                }

                // Adds the state only if it is absent. A repeat call for the same state finds the
                // existing entry and leaves it unchanged.
                failed.GetValue(__instance, k => Marker);
                BackOff(__instance);

                if (!loggedFirst)
                {
                    loggedFirst = true;
                    CompatShieldPatcher.Log.LogInfo("Theta shield loop fix: stopped a failed shield cast from repeating (first time this launch)");
                }
            }
            catch (Exception e)
            {
                // logged only once
                if (!loggedError)
                {
                    loggedError = true;
                    CompatShieldPatcher.Log.LogWarning("Theta shield loop fix: couldn't delay a failed cast: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Returning false makes Harmony skip the original OnExit. States that got a shield, or
        /// that never reached the failure branch, run it normally.
        /// </summary>
        static bool ExitPrefix(object __instance)
        {
            // a state whose cast failed skips its OnExit
            return !failed.TryGetValue(__instance, out _);
        }

        static bool RealIsAuthority(object state)
        {
            // The cast throws if the property value is not a bool. EnterPostfix catches that and
            // logs it once.
            return (bool)authorityProp.GetValue(state, null);
        }

        static bool RealHasShield(object state)
        {
            // Casting to UnityEngine.Object makes the comparison use Unity's equality. A destroyed
            // shield, or a value that isn't a Unity object, therefore counts as no shield.
            return shieldField.GetValue(state) as UnityEngine.Object != null;
        }

        static void RealBackOff(object state)
        {
            // A missing locator or primary skill ends the back-off before any stock or recharge is
            // changed.
            UnityEngine.Object locator = locatorProp.GetValue(state, null) as UnityEngine.Object;
            if (locator == null)
            {
                return;
            }

            UnityEngine.Object skill = primaryField.GetValue(locator) as UnityEngine.Object;
            if (skill == null)
            {
                return;
            }

            // take back one stock, then shorten the remaining recharge to RetrySeconds
            deductStock.Invoke(skill, new object[] { 1 });

            // For example, with cooldownRemaining 5 and RetrySeconds 1, the stopwatch moves
            // forward by 4, leaving 1 second. A cooldown of 1 or less is left as it is.
            float cooldown = (float)cooldownProp.GetValue(skill, null);
            if (cooldown > RetrySeconds)
            {
                stopwatchProp.SetValue(skill, (float)stopwatchProp.GetValue(skill, null) + cooldown - RetrySeconds, null);
            }
        }
    }
}
