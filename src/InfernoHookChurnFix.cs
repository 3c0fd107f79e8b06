/*
 * Keeps Inferno's enemy skill hooks installed between Inferno runs by putting Harmony prefixes on
 * two parameterless static methods it finds by reflection. The first ApplyHooks that passes
 * through sets Applied and subscribes once to RoR2.Run.onRunStartGlobal. While Applied holds,
 * later ApplyHooks calls and every UndoHooks call are skipped. At each run start, OnRunStart asks
 * RunIsInferno about the run's selectedDifficulty and calls UndoKeptHooks only on a definite
 * false. UndoKeptHooks raises forceUndo so UndoPrefix lets the real undo run, then clears Applied
 * so the next ApplyHooks installs the hooks again.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace CompatShield
{
    // Inferno's HookBehavior.ApplyHooks/UndoHooks (Skill_Misc) add its enemy skill hooks at every
    // Inferno run start and take them out at every run end; the re-add at a later run start crashed
    // the game. Only the first ApplyHooks of the session runs, later ones and every UndoHooks are
    // skipped, and the kept hooks come out only when a run on another difficulty starts.
    public static class InfernoHookChurnFix
    {
        /// <summary>
        /// Lets RunIsInferno find selectedDifficulty whether it is a property or a field, public or
        /// not, instance or static.
        /// </summary>
        private const BindingFlags Any =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// True from the first ApplyHooks that passes through until UndoKeptHooks; it gates both
        /// prefixes and OnRunStart.
        /// </summary>
        internal static bool Applied;
        internal static int SkippedApplies;
        internal static int SkippedUndos;
        internal static bool runStartHooked;
        /// <summary>
        /// Stays null until Apply succeeds, so UndoKeptHooks then only resets the flags.
        /// </summary>
        internal static Action InvokeUndo;
        /// <summary>
        /// Returns null when the difficulty can't be read, which OnRunStart treats as "keep the
        /// hooks".
        /// </summary>
        internal static Func<object, bool?> IsInfernoRun;

        /// <summary>
        /// Raised only inside UndoKeptHooks; without it UndoPrefix would swallow this class's own
        /// undo call.
        /// </summary>
        private static bool forceUndo;
        private static bool loggedKept;
        private static bool loggedUnknown;
        private static MethodInfo isInferno;

        public static void Apply(Harmony h, Assembly inferno)
        {
            try
            {
                Type behavior = inferno.GetType("Inferno.Skill_Misc.HookBehavior");
                MethodInfo apply = behavior?.GetMethod("ApplyHooks", BindingFlags.Public | BindingFlags.Static);
                MethodInfo undo = behavior?.GetMethod("UndoHooks", BindingFlags.Public | BindingFlags.Static);
                // Both methods must take no arguments, because the prefixes declare none and
                // InvokeUndo passes null as the argument array.
                if (apply == null || undo == null || apply.GetParameters().Length != 0 || undo.GetParameters().Length != 0)
                {
                    CompatShieldPatcher.Log.LogWarning(
                        "Inferno hook churn fix: HookBehavior.ApplyHooks/UndoHooks not found (mod updated?), not applied");
                    return;
                }
                isInferno = inferno.GetType("Inferno.Main")?.GetMethod("IsInferno", BindingFlags.Public | BindingFlags.Static);
                // Anything but a one-argument bool method is dropped, so RunIsInferno returns null
                // and the hooks stay in.
                if (isInferno != null && (isInferno.ReturnType != typeof(bool) || isInferno.GetParameters().Length != 1))
                    isInferno = null;
                InvokeUndo = () => undo.Invoke(null, null);
                IsInfernoRun = RunIsInferno;
                h.Patch(apply, prefix: M(nameof(ApplyPrefix)));
                h.Patch(undo, prefix: M(nameof(UndoPrefix)));
                CompatShieldPatcher.Log.LogInfo(
                    "Inferno: its enemy skill hooks are now kept between Inferno runs instead of removed at every run end"
                    + " and re-added at the next run start (that re-add crashed the game); they come out only when a run"
                    + " on another difficulty starts");
            }
            catch (Exception ex) { CompatShieldPatcher.Log.LogError("Inferno hook churn fix failed to apply: " + ex); }
        }

        private static HarmonyMethod M(string name)
            => new HarmonyMethod(typeof(InfernoHookChurnFix).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));

        /// <summary>
        /// Returning false skips Inferno's ApplyHooks; if the prefix throws, it returns true so the
        /// original still runs.
        /// </summary>
        private static bool ApplyPrefix()
        {
            try
            {
                if (!Applied)
                {
                    Applied = true;
                    // Runs only on the pass-through path; runStartHooked keeps it to one
                    // subscription even after Applied is cleared and set again.
                    EnsureRunStartHook();
                    return true;
                }
                SkippedApplies++;
                if (!loggedKept)
                {
                    loggedKept = true;
                    CompatShieldPatcher.Log.LogInfo(
                        "Inferno: kept its enemy skill hooks from the earlier Inferno run instead of re-adding them (shown once)");
                }
                return false;
            }
            catch (Exception ex)
            {
                CompatShieldPatcher.Log.LogError("Inferno hook churn fix: ApplyHooks prefix failed, letting Inferno's own run: " + ex);
                return true;
            }
        }

        private static bool UndoPrefix()
        {
            // Before the first apply, and during a forced undo, the real UndoHooks runs.
            if (!Applied || forceUndo) return true;
            SkippedUndos++;
            return false;
        }

        internal static void UndoKeptHooks()
        {
            forceUndo = true;
            try
            {
                InvokeUndo?.Invoke();
            }
            finally
            {
                // The finally block resets both flags even if the undo throws. For example, after
                // a non-Inferno run start, the next Inferno run's ApplyHooks passes through and
                // installs the hooks again.
                forceUndo = false;
                Applied = false;
            }
        }

        private static void EnsureRunStartHook()
        {
            if (runStartHooked) return;
            // Set before the attempt, so a failed subscription is not retried on later applies.
            runStartHooked = true;
            try
            {
                EventInfo runStart = Type.GetType("RoR2.Run, RoR2")?.GetEvent("onRunStartGlobal", BindingFlags.Public | BindingFlags.Static);
                if (runStart == null)
                    throw new MissingMemberException("RoR2.Run.onRunStartGlobal not found");
                // OnRunStart takes object, so it can be bound to the event's delegate type as long
                // as that type passes the run as a reference type.
                Delegate handler = Delegate.CreateDelegate(runStart.EventHandlerType,
                    typeof(InfernoHookChurnFix).GetMethod(nameof(OnRunStart), BindingFlags.Static | BindingFlags.NonPublic));
                runStart.AddEventHandler(null, handler);
            }
            catch (Exception ex)
            {
                CompatShieldPatcher.Log.LogWarning(
                    "Inferno hook churn fix: can't watch run starts, so Inferno's enemy skill hooks stay in for the whole"
                    + " session, other difficulties included: " + ex.Message);
            }
        }

        private static void OnRunStart(object run)
        {
            try
            {
                if (!Applied) return;
                bool? infernoRun = IsInfernoRun?.Invoke(run);
                // true keeps the hooks, null keeps them and warns once, and only false removes
                // them.
                if (infernoRun == true) return;
                if (!infernoRun.HasValue)
                {
                    if (!loggedUnknown)
                    {
                        loggedUnknown = true;
                        CompatShieldPatcher.Log.LogWarning(
                            "Inferno hook churn fix: can't tell this run's difficulty, so Inferno's enemy skill hooks stay in (shown once)");
                    }
                    return;
                }
                UndoKeptHooks();
                CompatShieldPatcher.Log.LogInfo(
                    "Inferno: a run on another difficulty started, so its enemy skill hooks from the earlier Inferno run were removed");
            }
            catch (Exception ex)
            {
                CompatShieldPatcher.Log.LogError(
                    "Inferno hook churn fix: taking the kept hooks out at a non-Inferno run start failed: " + ex);
            }
        }

        private static bool? RunIsInferno(object run)
        {
            // Returns null when there is no run or no usable IsInferno method, so the hooks are
            // kept.
            if (run == null || isInferno == null) return null;
            Type runType = run.GetType();
            PropertyInfo prop = runType.GetProperty("selectedDifficulty", Any);
            object difficulty = prop != null
                ? prop.GetValue(run, null)
                : runType.GetField("selectedDifficulty", Any)?.GetValue(run);
            // Checking the type first stops Invoke from throwing on a wrong argument; a mismatch
            // returns null, so the hooks are kept.
            if (difficulty == null || !isInferno.GetParameters()[0].ParameterType.IsInstanceOfType(difficulty))
                return null;
            return (bool)isInferno.Invoke(null, new[] { difficulty });
        }
    }
}
