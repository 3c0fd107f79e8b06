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
    /// PrintToInventory's Awake checks whether ShareSuite is loaded. This fix records the answer to that check and then
    /// makes Awake go on as if ShareSuite were absent. After Awake, if ShareSuite is loaded, the printer, cauldron,
    /// cleansing pool and Wandering Chef flags are switched off, so only the scrapper handling (as set in its own config)
    /// stays active next to ShareSuite. In a match without ShareSuite nothing changes.
    /// </summary>
    public static class PrintToInventoryScrapperFix
    {
        /// <summary>
        /// Compared with ordinal string equality against the Ldstr operand, so the GUID must match
        /// exactly.
        /// </summary>
        private const string ShareSuiteGuid = "com.funkfrog_sipondo.sharesuite";
        private const BindingFlags Static = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        /// <summary>
        /// affectScrappers is not in this list, so the scrapper setting from the mod's own config
        /// is kept.
        /// </summary>
        private static readonly string[] keptOff = { "affectPrinters", "affectCauldrons", "affectCleanse", "affectWanderingChef" };

        private static bool matched;
        /// <summary>
        /// shareSuitePresent is set during Awake through ShareSuiteGate. announced keeps the log to
        /// one line however often Awake runs.
        /// </summary>
        private static bool shareSuitePresent, announced;
        private static Type plugin;

        public static void Apply(Harmony h, Assembly asm)
        {
            try
            {
                plugin = asm.GetType("PrintToInventory.PrintToInventory");
                MethodInfo awake = plugin?.GetMethod("Awake", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // All five static fields are checked before patching, so the GetField calls in
                // Finalizer find them.
                if (awake == null || plugin.GetField("affectScrappers", Static) == null
                    || keptOff.Any(f => plugin.GetField(f, Static) == null))
                {
                    CompatShieldPatcher.Log.LogWarning("PrintToInventory scrapper fix: expected members not found, not applied");
                    return;
                }

                matched = false;
                // A Harmony finalizer runs after Awake even when Awake throws, so the flags are
                // cleared whenever ShareSuite was seen.
                h.Patch(awake, transpiler: Method("Transpiler"), finalizer: Method("Finalizer"));
                if (!matched)
                    CompatShieldPatcher.Log.LogWarning("PrintToInventory scrapper fix: unexpected IL (maybe a newer PrintToInventory), left unchanged");
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogError("PrintToInventory scrapper fix failed to apply: " + e);
            }
        }

        private static HarmonyMethod Method(string name) =>
            new HarmonyMethod(typeof(PrintToInventoryScrapperFix).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static));

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            for (int i = 0; i + 1 < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Ldstr || code[i].operand as string != ShareSuiteGuid) continue;
                // Only the first load of the GUID is considered. If ContainsKey doesn't follow it,
                // the search ends and matched stays false.
                if (code[i + 1].opcode != OpCodes.Call && code[i + 1].opcode != OpCodes.Callvirt
                    || !(code[i + 1].operand is MethodInfo m) || m.Name != "ContainsKey") break;

                // ContainsKey(ShareSuiteGuid) -> the answer is recorded, and Awake is told ShareSuite isn't loaded
                code.Insert(i + 2, new CodeInstruction(OpCodes.Call,
                    typeof(PrintToInventoryScrapperFix).GetMethod("ShareSuiteGate", BindingFlags.NonPublic | BindingFlags.Static)));
                // The inserted call pops the bool from ContainsKey and pushes false, so the stack
                // depth is unchanged.
                matched = true;
                break;
            }
            return code;
        }

        /// <summary>
        /// Runs after PrintToInventory's Awake has read its flags; only does anything when ShareSuite was loaded.
        /// Clears the printer, cauldron, cleansing pool and Wandering Chef flags, announces once.
        /// </summary>
        private static void Finalizer()
        {
            try
            {
                // Stays false when the transpiler didn't match, since ShareSuiteGate is then never
                // called.
                if (!shareSuitePresent) return;
                // The fields are static, hence the null target.
                foreach (string f in keptOff) plugin.GetField(f, Static).SetValue(null, false);

                if (!announced)
                {
                    announced = true;
                    // The message depends on affectScrappers, which this class never changes.
                    bool scrappers = (bool)plugin.GetField("affectScrappers", Static).GetValue(null);
                    CompatShieldPatcher.Log.LogInfo(scrappers
                        ? "PrintToInventory: scrappers now put scrap straight into the player's inventory; printers, cauldrons, cleansing pools and the Wandering Chef stay as ShareSuite handles them"
                        : "PrintToInventory: loaded alongside ShareSuite, but its own config has Scrapper = false, so nothing changes");
                }
            }
            catch { /* leave the mod's own flags alone on any surprise */ }
        }

        /// <summary>
        /// Receives the result of ContainsKey. Returning false sends Awake down its path for
        /// ShareSuite being absent.
        /// </summary>
        private static bool ShareSuiteGate(bool installed)
        {
            shareSuitePresent = installed;
            return false;
        }
    }
}
