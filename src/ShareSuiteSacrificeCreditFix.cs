using System;
using System.Reflection;
using HarmonyLib;

namespace CompatShield
{
    // ShareSuite sets a Sacrifice offset (_sacrificeOffset, set in SetSacrificeOffset)
    // that halves stage interactable credits a second time on top of the game's own
    // Sacrifice reduction. Resetting the offset to 1 right after it is set removes the
    // extra halving.
    public static class ShareSuiteSacrificeCreditFix
    {
        private const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

        internal const string HooksType = "ShareSuite.GeneralHooks";

        public static void Apply(Harmony h, System.Reflection.Assembly asm)
        {
            try
            {
                var type = asm.GetType(HooksType);
                var set = type?.GetMethod("SetSacrificeOffset", Any);
                var offsetField = type?.GetField("_sacrificeOffset", Any);
                // The int check matters because ResetOffset stores a boxed int 1, which a field of
                // another type would reject.
                if (set == null || offsetField == null || offsetField.FieldType != typeof(int))
                {
                    CompatShieldPatcher.Log.LogWarning(
                        "ShareSuite Sacrifice credit fix: GeneralHooks._sacrificeOffset or SetSacrificeOffset not found (mod updated?), not applied");
                    return;
                }
                // The field is stored before the postfix is attached, so ResetOffset never runs
                // without it.
                ShareSuiteSacrificeCreditFix.offsetField = offsetField;
                // a postfix sets the offset back to 1 right after ShareSuite sets it
                h.Patch(set, postfix: new HarmonyMethod(
                    typeof(ShareSuiteSacrificeCreditFix).GetMethod(nameof(ResetOffset), BindingFlags.NonPublic | BindingFlags.Static)));
                CompatShieldPatcher.Log.LogInfo(
                    "ShareSuite: its extra Sacrifice halving of stage interactable credits is off, so only the game halves them");
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogError("ShareSuite Sacrifice credit fix failed to apply: " + e);
            }
        }

        private static void ResetOffset()
        {
            try
            {
                // The field is static, so the target is null. The postfix runs after every
                // SetSacrificeOffset call, so whatever ShareSuite set is replaced by 1 each time.
                offsetField.SetValue(null, 1);
                // announced gates only the log line. The reset itself happens on every call.
                if (announced) return;
                announced = true;
                CompatShieldPatcher.Log.LogInfo("ShareSuite: cancelled its extra Sacrifice credit halving on this stage (logged once per launch)");
            }
            catch (Exception e)
            {
                // When the reset fails, ShareSuite's own value stays for that call.
                CompatShieldPatcher.Log.LogWarning("ShareSuite Sacrifice credit fix: could not reset the offset: " + e.Message);
            }
        }

        private static FieldInfo offsetField;
        private static bool announced;
    }
}
