/*
 * Once the first run starts, transpiles BulletAttack.DefaultHitCallbackImplementation so the span
 * from the TakeDamage argument loads through the OnHitEnemy call sits in a try/catch. Apply only
 * registers OnRunStart on Run.onRunStartGlobal and stores the Harmony instance and game assembly
 * for it. PatchGuard checks the signature and calls Harmony, which runs Transpiler. Transpiler
 * reports back through the static why: PatchGuard presets it to a failure message, and it becomes
 * null only when FindRange and CatchWrap.WrapRange both return null. Caught is the target of the
 * emitted handler and records each failure in the shared Failures log.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CompatShield;

// BulletAttack.DefaultHitCallbackImplementation damages the target and fires OnHitEnemy in one
// unguarded block, so one target whose damage handling throws ends the bullet. Once the first run
// starts, the two damage calls are wrapped in a catch that counts and logs the failure.
public static class BulletHitGuard
{
    const System.Reflection.BindingFlags Any = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static;

    static bool patched;
    static Harmony patcher;
    static System.Reflection.Assembly game;
    /// <summary>
    /// null means the transpile succeeded. Any text is the reason it didn't, and PatchGuard reads
    /// it right after h.Patch.
    /// </summary>
    static string why;

    internal static readonly FailedHitLog Failures = new FailedHitLog("Bullet guard", "bullet");

    internal static int Total { get { return Failures.Total; } }

    public static void Apply(Harmony h, System.Reflection.Assembly ror2)
    {
        try
        {
            patcher = h;
            game = ror2;
            var run = ror2.GetType("RoR2.Run");
            var ev = run == null ? null : run.GetEvent("onRunStartGlobal",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            if (ev == null) throw new MissingMemberException("RoR2.Run.onRunStartGlobal not found");
            ev.AddEventHandler(null, Delegate.CreateDelegate(ev.EventHandlerType,
                typeof(BulletHitGuard).GetMethod("OnRunStart", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
        }
        catch (Exception e)
        {
            CompatShieldPatcher.Log.LogWarning("Bullet guard: can't watch run starts, not applied: " + e.Message);
        }
    }

    static void OnRunStart(object run)
    {
        // patched is set before the attempt, so a patch that fails is not retried on later runs.
        if (patched) return;
        patched = true; // once: a second run would otherwise patch twice
        try { PatchGuard(patcher, game.GetType("RoR2.BulletAttack")); }
        catch (Exception e)
        {
            CompatShieldPatcher.Log.LogWarning("Bullet guard: can't patch BulletAttack, not applied: " + e.Message);
        }
    }

    internal static bool PatchGuard(Harmony h, Type bullet)
    {
        var hit = bullet == null ? null : bullet.GetNestedType("BulletHit", Any);
        var method = hit == null ? null : bullet.GetMethod("DefaultHitCallbackImplementation", Any, null,
            new[] { bullet, hit.MakeByRefType() }, null);
        // Only the static, bool-returning form taking (BulletAttack, ref BulletHit) is accepted.
        // Anything else is logged and left unpatched.
        if (method == null || !method.IsStatic || method.ReturnType != typeof(bool))
        {
            CompatShieldPatcher.Log.LogWarning("Bullet guard: BulletAttack.DefaultHitCallbackImplementation(BulletAttack, ref BulletHit) not found (game updated?), not applied");
            return false;
        }
        // Failures is given the game's CharacterBody type before the patch can route any failure
        // to it.
        Failures.BodyType = bullet.Assembly.GetType("RoR2.CharacterBody");
        // Preset so that if Harmony never calls Transpiler, why stays non-null and the patch is
        // reported as not applied.
        why = "the transpiler did not run";
        h.Patch(method, transpiler: new HarmonyMethod(
            typeof(BulletHitGuard).GetMethod("Transpiler", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
        // Harmony runs the transpiler inside Patch, so why already holds its outcome here.
        if (why != null)
        {
            CompatShieldPatcher.Log.LogWarning("Bullet guard: " + why + " in BulletAttack.DefaultHitCallbackImplementation (game updated?), not applied");
            return false;
        }
        CompatShieldPatcher.Log.LogInfo("Bullet guard: one target's error no longer ends a bullet, so an item that fires on a timer can't fire again every physics tick");
        return true;
    }

    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        var code = instructions.ToList();
        int start, end;
        // HitShape.StepOf maps each instruction to one step string, so steps[i] describes code[i]
        // and the indices FindRange returns address code directly.
        why = FindRange(code.Select(HitShape.StepOf).ToList(), out start, out end);
        if (why == null)
            why = CatchWrap.WrapRange(code, start, end, generator, typeof(Exception),
                // The two locals loaded for TakeDamage become the catch's arguments, in their own order.
                new [] { new CodeInstruction(code[start].opcode, code[start].operand),
                         new CodeInstruction(code[start + 1].opcode, code[start + 1].operand) },
                typeof(BulletHitGuard).GetMethod("Caught", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public));
        // code is returned whether or not wrapping succeeded. When FindRange fails, it is passed
        // back unchanged.
        return code;
    }

    // The range runs from the two locals loaded for TakeDamage through the OnHitEnemy call. It must
    // follow a jump, hold no jump itself and be followed by more code.
    internal static string FindRange(IList<string> steps, out int start, out int end)
    {
        // Both start at -1, so every early return leaves them outside the list.
        start = end = -1;
        int damage = HitShape.Only(steps, "void:TakeDamage"), hit = HitShape.Only(steps, "void:OnHitEnemy");
        // A negative TakeDamage index, or OnHitEnemy placed before TakeDamage, rejects the method.
        if (damage < 0 || hit < damage) return "the damage calls aren't the expected shape";
        // damage >= 3 keeps damage-1, damage-2 and the search start damage-3 inside the list.
        if (damage < 3 || steps[damage - 1] != "local" || steps[damage - 2] != "local") return "the TakeDamage arguments aren't the expected shape";
        int test = HitShape.Previous(steps, damage - 3);
        if (test < 0 || steps[test] != "jump") return "the code before TakeDamage isn't the expected shape";
        // Any jump from the first loaded local through OnHitEnemy rejects the method, since that
        // span becomes the protected block.
        for (int i = damage - 2; i <= hit; i++) if (steps[i] == "jump") return "a jump in the middle of the damage calls";
        if (hit + 1 >= steps.Count) return "nothing after the damage calls";
        // Example: TakeDamage at 5 and OnHitEnemy at 8 give start 3 and end 8, covering both
        // locals and both calls.
        start = damage - 2;
        end = hit;
        return null;
    }

    // Counts the failure; an error while describing it is reported instead of thrown.
    public static void Caught(Exception e, object victim, object damageInfo)
    {
        // Counted outside the try, so a failure still counts even when describing it throws.
        Failures.Count();
        // attacker and inflictor are read by name from damageInfo. The last argument is passed as
        // an empty string.
        try { Failures.Note(e, victim, FailedHitLog.Read(damageInfo, "attacker"),
            FailedHitLog.Read(damageInfo, "inflictor"), ""); }
        catch (Exception e2) { Failures.CouldNotDescribe(e2); }
    }

    internal static void ResetForTest()
    {
        Failures.ResetForTest();
        patched = false;
    }
}
