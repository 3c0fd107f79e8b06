using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CompatShield
{
    // Sandswept's Hallowed Ichor hooks the run timer to distort its text. When the item is held and the
    // timer's text has no FreakyText effect, the item's hook is skipped and the game's own timer update
    // runs instead, so the run timer keeps counting normally.
    public static class HallowedIchorTimerFix
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

        /// <summary>
        /// Full names matched by reflection. If the item mod renames one, the fix is not applied
        /// and a warning is logged.
        /// </summary>
        internal const string ItemName = "Sandswept.Items.Lunars.HallowedIchor";
        internal const string JitterName = "Sandswept.Items.Lunars.FreakyText";
        internal const string TimerName = "RoR2.UI.RunTimerUIController";

        /// <summary>
        /// A static field, read with no target.
        /// </summary>
        internal static System.Func<bool> Held = () => (bool)heldField.GetValue(null);
        internal static System.Func<object, bool> HasJitter = self =>
        {
            // An unset text controller counts as no text effect.
            var text = textField.GetValue(self) as Component;
            return text != null && text.GetComponent(jitterType) != null;
        };

        static Harmony patcher;
        static Assembly mod, game;
        static FieldInfo heldField, textField;
        static Type jitterType;
        /// <summary>
        /// tried stops repeat attempts for the session; loggedFirst and warned each keep their
        /// message to one showing.
        /// </summary>
        static bool tried, loggedFirst, warned;

        public static void Apply(Harmony h, Assembly sandswept, Assembly ror2)
        {
            try
            {
                patcher = h;
                mod = sandswept;
                game = ror2;
                // The event is static, so the handler is bound with no target.
                var e = ror2.GetType("RoR2.Run")?.GetEvent("onRunStartGlobal", BindingFlags.Public | BindingFlags.Static);
                if (e == null) throw new MissingMemberException("RoR2.Run.onRunStartGlobal not found");
                e.AddEventHandler(null, Delegate.CreateDelegate(e.EventHandlerType, typeof(HallowedIchorTimerFix).GetMethod(nameof(OnRunStart), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            catch (Exception ex)
            {
                CompatShieldPatcher.Log.LogWarning("Hallowed Ichor timer fix: can't watch run starts, not applied: " + ex.Message);
            }
        }

        static void OnRunStart(object run)
        {
            if (tried) return;
            // Set before the attempt, so a failure isn't retried at every run start.
            tried = true;   // one attempt per session
            try
            {
                var item = mod.GetType(ItemName);
                var perform = item?.GetMethod("PerformJitterUI", Any);
                heldField = item?.GetField("anyoneHadHallowedIchorThisRun", Any);
                jitterType = mod.GetType(JitterName);
                textField = game.GetType(TimerName)?.GetField("runStopwatchTimerTextController", Any);
                // If any member is missing, nothing is patched.
                if (perform == null || heldField == null || jitterType == null || textField == null)
                {
                    CompatShieldPatcher.Log.LogWarning("Hallowed Ichor timer fix: the item or the run timer has changed (mod updated?), not applied");
                    return;
                }
                // The prefix goes on the item's hook, not on the game's timer update.
                patcher.Patch(perform, prefix: new HarmonyMethod(typeof(HallowedIchorTimerFix).GetMethod(nameof(Prefix), Any)));
                CompatShieldPatcher.Log.LogInfo("Sandswept: Hallowed Ichor no longer stops the run timer on a HUD without its text effect");
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogWarning("Hallowed Ichor timer fix: failed to apply: " + e.Message);
            }
        }

        // The item's hook receives the game's own timer update as orig; when the plain timer is wanted,
        // that is called directly and the item's code is skipped.
        internal static bool Prefix(System.Delegate orig, object self)
        {
            // Returning true lets the item's hook run as usual.
            if (!UsePlainTimer(self)) return true;
            // orig takes the timer controller as its only argument. Returning false then skips the
            // item's hook, so the update runs once.
            orig.DynamicInvoke(new object[] { self });
            return false;
        }

        // Held, and no text effect on the HUD to distort -> the ichor's own timer call is replaced.
        internal static bool UsePlainTimer(object self)
        {
            try
            {
                // If the item isn't held or the text effect is present, the item's own code runs.
                if (!Held() || HasJitter(self)) return false;
                if (!loggedFirst) { loggedFirst = true; CompatShieldPatcher.Log.LogInfo("Hallowed Ichor: this HUD has no text effect to distort, so the run timer keeps counting normally"); }
                return true;
            }
            catch (Exception e)
            {
                if (!warned) { warned = true; CompatShieldPatcher.Log.LogWarning("Hallowed Ichor timer fix: couldn't check the timer, so the mod's own code ran (shown once): " + e.Message); }
                // On failure the item's code runs, as it would without the fix.
                return false;
            }
        }

        internal static void ResetForTest()
        {
            // tried is kept, so the patch is not made again.
            loggedFirst = false;
            warned = false;
        }
    }
}
