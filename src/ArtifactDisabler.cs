/*
 * Keeps one artifact, the one whose nameToken equals GeneticsToken, from being switched on, and
 * hides its lobby choices. Apply looks up RunArtifactManager.SetArtifactEnabledServer and
 * RuleCatalog.Init by reflection and patches neither unless both are found and the setter is an
 * instance method. A prefix on the setter turns any request to enable that artifact into a request
 * to disable it. A postfix on catalog init walks allChoicesDefs and sets excludeByDefault on each
 * matching choice. HideIn holds the matching rule apart from reflection so it can be driven with
 * plain delegates, and HideChoices reads the assembly that Apply stored in ror2Asm.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CompatShield;

// Keeps Artifact of Genetics (GENETIC_ARTIFACT_NAME_TOKEN) off by refusing to switch it on
// server-side, and hides its choices from the lobby. The GeneticArtifact mod stays installed;
// [3. Balance] DisableGenetics=false puts this all back.
public static class ArtifactDisabler
{
    /// <summary>
    /// Covers public and non-public, instance and static members, so a lookup succeeds whatever the
    /// member's access or static-ness.
    /// </summary>
    const System.Reflection.BindingFlags Any = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static;
    internal const string GeneticsToken = "GENETIC_ARTIFACT_NAME_TOKEN";
    // How an artifact def's nameToken is read; replaceable by the unit tests.
    internal static Func<object, string> TokenOf = def => def?.GetType().GetField("nameToken")?.GetValue(def) as string;

    /// <summary>
    /// Counts blocked enable requests. Only the first one, while the count is still 0, writes a log
    /// line.
    /// </summary>
    static int logged;
    /// <summary>
    /// Number of choices excluded by the last HideChoices run. Zero produces a warning instead of
    /// an info line.
    /// </summary>
    internal static int Hidden;
    static System.Reflection.Assembly ror2Asm;

    public static void Apply(Harmony h, System.Reflection.Assembly ror2)
    {
        try
        {
            ror2Asm = ror2;
            var artifactDefType = ror2.GetType("RoR2.ArtifactDef");
            var set = artifactDefType == null ? null : ror2.GetType("RoR2.RunArtifactManager")?.GetMethod("SetArtifactEnabledServer", Any,
                null, new[] { artifactDefType, typeof(bool) }, null);
            var catalogInit = ror2.GetType("RoR2.RuleCatalog")?.GetMethod("Init",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static, null, Type.EmptyTypes, null);
            // Only the instance form with the (ArtifactDef, bool) signature is accepted. A static
            // method with that signature is refused and nothing is patched.
            if (set == null || catalogInit == null || set.IsStatic)
            {
                CompatShieldPatcher.Log.LogWarning("Artifact of Genetics switch: RunArtifactManager.SetArtifactEnabledServer(ArtifactDef, bool) or RuleCatalog.Init() not found (game updated?), not applied");
                return;
            }
            // The prefix runs before every call and never skips the original. It only rewrites the
            // bool argument.
            h.Patch(set, prefix: M("SetPrefix"));
            // After the catalog is built, so the hide below reads its choices.
            h.Patch(catalogInit, postfix: M("HideChoices"));
            CompatShieldPatcher.Log.LogInfo("Artifact of Genetics: kept off for every run and hidden from the lobby's artifact list (the GeneticArtifact mod stays installed; [3. Balance] DisableGenetics=false brings it back)");
        }
        catch (Exception e) { CompatShieldPatcher.Log.LogError("Artifact of Genetics switch failed to apply: " + e); }
    }

    static HarmonyMethod M(string name)
    {
        return new HarmonyMethod(typeof(ArtifactDisabler).GetMethod(
            name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
    }

    // Marks every choice whose artifact carries the Genetics token as excluded, skipping choices
    // whose artifact can't be read. Returns how many were hidden.
    internal static int HideIn(System.Collections.IEnumerable choices, Func<object, object> artifactOf, Action<object> exclude)
    {
        int n = 0;
        foreach (var c in choices)
        {
            object def;
            // A choice whose artifact lookup throws is skipped, so one bad choice doesn't stop the
            // rest from being checked.
            try { def = artifactOf(c); } catch { continue; }
            // A null def, such as a choice with no artifact, is skipped. A null or different token
            // fails the equality test.
            if (def != null && TokenOf(def) == GeneticsToken)
            {
                exclude(c);
                n++;
            }
        }
        return n;
    }

    private static void HideChoices()
    {
        try
        {
            var asm = ror2Asm;
            // If RuleCatalog is absent, this line throws and the catch below logs it. A missing
            // field gives null and falls through to the shape check.
            var choices = asm.GetType("RoR2.RuleCatalog").GetField("allChoicesDefs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null) as System.Collections.IEnumerable;
            var rcType = asm.GetType("RoR2.RuleChoiceDef");
            var indexField = rcType?.GetField("artifactIndex", Any);
            var excludeField = rcType?.GetField("excludeByDefault", Any);
            var getDef = asm.GetType("RoR2.ArtifactCatalog")?.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "GetArtifactDef" && m.GetParameters().Length == 1);
            if (choices == null || indexField == null || excludeField == null || getDef == null)
            {
                CompatShieldPatcher.Log.LogWarning("Artifact of Genetics switch: the rule catalog looks different (game updated?); the artifact is still forced off but stays visible in the lobby");
                return;
            }
            // artifactIndex is boxed and passed to GetArtifactDef as is, after a sign check via
            // Convert.ToInt32. A negative index, for example -1, is not looked up and yields null,
            // which HideIn skips; index 5 becomes GetArtifactDef(5).
            Hidden = HideIn(choices, c => { var i = indexField.GetValue(c); return Convert.ToInt32(i) >= 0 ? getDef.Invoke(null, new[] { i }) : null; },
                c => excludeField.SetValue(c, true));
            if (Hidden > 0)
                CompatShieldPatcher.Log.LogInfo("Artifact of Genetics: hidden from the lobby (" + Hidden + " choice(s))");
            else
                CompatShieldPatcher.Log.LogWarning("Artifact of Genetics switch: no lobby choice for it was found (mod not loaded, or registered after the catalog); it is still forced off");
        }
        catch (Exception e) { CompatShieldPatcher.Log.LogWarning("Artifact of Genetics switch: couldn't hide the lobby choice: " + e.Message); }
    }

    // Lets every call run, but turns a request to enable the Genetics artifact into one to disable it.
    static void SetPrefix(object artifactDef, ref bool newEnabled)
    {
        try
        {
            // Disable requests, and requests for any other artifact, pass through untouched.
            if (!newEnabled || TokenOf(artifactDef) != GeneticsToken) return;
            newEnabled = false;
            // Post-increment means only the call that finds logged at 0 logs.
            if (logged++ == 0) CompatShieldPatcher.Log.LogInfo("Artifact of Genetics: a vote tried to enable it; kept off (shown once)");
        }
        catch { } // never throw in a prefix on the server
    }

    internal static void ResetForTest()
    {
        logged = 0;
        Hidden = 0;
    }
}
