using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CompatShield;

// Scales the baseAttackSpeed and levelAttackSpeed of the cataloged AcolyteBody prefab once, at the
// first run start, and the transformed form's own base attack speed where it is found.
public static class AcolyteTweak
{
    const System.Reflection.BindingFlags Any = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static;
    /// <summary>
    /// Stays 1 unless Apply got a value that Wanted accepts.
    /// </summary>
    static float multiplier = 1f;
    internal const string BodyName = "AcolyteBody";

    // A change under 0.1% plays exactly as before; zero or negative is never applied.
    internal static bool Wanted(float mult)
    {
        // Example: 1.0005 is skipped, 1.002 is applied, and 0 or -1 is skipped. NaN fails mult >
        // 0f, so it is skipped too.
        return mult > 0f && Math.Abs(mult - 1f) > 0.001f;
    }

    // How a component is found on the prefab; replaceable by the unit tests.
    internal static Func<object, Type, object> ComponentOf = (prefab, type) => ((GameObject)prefab).GetComponentInChildren(type, true);

    static System.Reflection.Assembly game;
    static bool done;

    public static void Apply(System.Reflection.Assembly ror2, float mult)
    {
        try
        {
            if (!Wanted(mult)) return; // exactly 1 plays as before, don't risk the watcher
            multiplier = mult;
            game = ror2;
            var run = ror2.GetType("RoR2.Run");
            var ev = run == null ? null : run.GetEvent("onRunStartGlobal",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            if (ev == null) throw new MissingMemberException("RoR2.Run.onRunStartGlobal not found");
            ev.AddEventHandler(null, Delegate.CreateDelegate(ev.EventHandlerType,
                typeof(AcolyteTweak).GetMethod("OnRunStart", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
        }
        catch (Exception e)
        {
            CompatShieldPatcher.Log.LogWarning("Acolyte: can't watch run starts, not applied: " + e.Message);
        }
    }

    static void OnRunStart(object run)
    {
        if (done) return;
        done = true; // once: a second run would otherwise multiply the stored base again
        try
        {
            Scale(game.GetType("RoR2.BodyCatalog"), game.GetType("RoR2.CharacterBody"),
                game.GetType("RoR2.AcolyteBodySwapController"), multiplier);
        }
        catch (Exception e)
        {
            CompatShieldPatcher.Log.LogWarning("Acolyte: couldn't change attack speed, not applied: " + e.Message);
        }
    }

    internal static bool Scale(Type catalog, Type bodyType, Type swapType, float mult)
    {
        var findBodyPrefab = catalog == null ? null : catalog.GetMethod("FindBodyPrefab", Any, null, new[] { typeof(string) }, null);
        var baseSpeedField = bodyType == null ? null : bodyType.GetField("baseAttackSpeed", Any);
        var levelSpeedField = bodyType == null ? null : bodyType.GetField("levelAttackSpeed", Any);
        // A missing field gives a null FieldType through ?., which fails the float test.
        if (findBodyPrefab == null || baseSpeedField?.FieldType != typeof(float) || levelSpeedField?.FieldType != typeof(float))
        {
            CompatShieldPatcher.Log.LogWarning("Acolyte: expected game members not found (game updated?), not applied");
            return false;
        }
        var prefab = findBodyPrefab.Invoke(null, new object[] { BodyName });
        var body = prefab == null ? null : ComponentOf(prefab, bodyType);
        if (body == null) { CompatShieldPatcher.Log.LogWarning("Acolyte: AcolyteBody not found, not applied"); return false; }
        // The transformed form keeps its own baseAttackSpeed; it is optional.
        var swapSpeedField = swapType == null ? null : swapType.GetField("baseAttackSpeed", Any);
        // Looked for on the same prefab, and only when its field is a float.
        var swapBody = swapSpeedField?.FieldType == typeof(float) ? ComponentOf(prefab, swapType) : null;
        // Read before any write, so the log shows the old and new values.
        float before = (float)baseSpeedField.GetValue(body);
        float levelBefore = (float)levelSpeedField.GetValue(body);
        // Example: base 1.0 at 1.25x becomes 1.25, and a level gain of 0.02 becomes 0.025.
        baseSpeedField.SetValue(body, before * mult);
        if (levelBefore != 0f) // 0 is 0 at any level; writing it is a no-op, leave it alone
            levelSpeedField.SetValue(body, levelBefore * mult);
        string swap = "";
        if (swapBody != null)
        {
            float swapBefore = (float)swapSpeedField.GetValue(swapBody);
            swapSpeedField.SetValue(swapBody, swapBefore * mult);
            swap = ", transformed form " + swapBefore + " -> " + (swapBefore * mult);
        }
        else
        {
            CompatShieldPatcher.Log.LogWarning("Acolyte: the transformed form's attack speed wasn't found, so only the normal form changed");
        }
        CompatShieldPatcher.Log.LogInfo("Acolyte: base attack speed " + before + " -> " + (before * mult)
            + swap + " (" + mult + "x)");
        return true;
    }

    internal static void ResetForTest()
    {
        // The scaled values are not restored, so a later run start after this scales them again.
        done = false;
    }
}
