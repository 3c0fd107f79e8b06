/*
 * After the first run starts, and only if ItemRoulette and ShareSuite are both loaded, patches
 * ExecuteSpinOnServer with a prefix and a postfix. Patch validates every reflected member and
 * caches them in static fields that both patches use without null checks. The prefix records the
 * master's money and the SharedMoneyValue pool in a Snapshot, but only while shared money and
 * multiplayer are both on. Harmony hands that Snapshot to the postfix through __state. The postfix
 * compares money before and after the spin and lowers the pool by what NewPool computes.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CompatShield;

// ItemRoulette's paid spin charges the spinning player's own money. With ShareSuite's shared money
// on in multiplayer, what the spin took is also taken from ShareSuite's SharedMoneyValue pool.
public static class RouletteSpinCost
{
    const System.Reflection.BindingFlags Any = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static;
    internal const string SpinTypeName = "ItemRoulette.Core.ServerSpinService";
    internal const string SpinMethodName = "ExecuteSpinOnServer";
    internal const string PoolTypeName = "ShareSuite.MoneySharingHooks";
    internal const string GeneralTypeName = "ShareSuite.GeneralHooks";

    static Harmony harmony;
    static System.Reflection.Assembly game;
    static bool done;
    /// <summary>
    /// One flag shared by prefix and postfix, so at most one warning is logged however often they
    /// fail.
    /// </summary>
    static bool warned;
    static FieldInfo poolField;
    static MethodInfo sharedOn;
    static MethodInfo multiplayer;
    static PropertyInfo moneyProperty;

    /// <summary>
    /// default leaves Active false, which tells the postfix to do nothing.
    /// </summary>
    public struct Snapshot
    {
        public bool Active;
        public uint Money;
        public int Pool;
    }

    public static void Apply(Harmony h, System.Reflection.Assembly ror2)
    {
        try
        {
            harmony = h;
            game = ror2;
            var run = ror2.GetType("RoR2.Run");
            var ev = run == null ? null : run.GetEvent("onRunStartGlobal",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            if (ev == null) throw new MissingMemberException("RoR2.Run.onRunStartGlobal not found");
            ev.AddEventHandler(null, Delegate.CreateDelegate(ev.EventHandlerType,
                typeof(RouletteSpinCost).GetMethod("OnRunStart", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
        }
        catch (Exception e)
        {
            CompatShieldPatcher.Log.LogWarning("Roulette: can't watch run starts, not applied: " + e.Message);
        }
    }

    static void OnRunStart(object run)
    {
        if (done) return;
        done = true; // once: a second run would otherwise patch twice
        try
        {
            // Both mods are optional: patch only when both are loaded.
            var loaded = AppDomain.CurrentDomain.GetAssemblies();
            // Matched by simple assembly name among those loaded at the first run start. Because
            // done is already set, a mod loaded later is never patched.
            var roulette = loaded.FirstOrDefault(a => a.GetName().Name == "ItemRoulette");
            var sharing = loaded.FirstOrDefault(a => a.GetName().Name == "ShareSuite");
            if (roulette == null || sharing == null) return;
            Patch(harmony, roulette.GetType(SpinTypeName), game.GetType("RoR2.CharacterMaster"),
                sharing.GetType(PoolTypeName), sharing.GetType(GeneralTypeName));
        }
        catch (Exception e)
        {
            CompatShieldPatcher.Log.LogWarning("Roulette: couldn't patch the spin charge, not applied: " + e.Message);
        }
    }

    internal static bool Patch(Harmony h, Type spinService, Type masterType, Type poolType, Type generalType)
    {
        var method = spinService == null ? null : spinService.GetMethod(SpinMethodName, Any);
        var parameters = method == null ? null : method.GetParameters();
        var pool = poolType == null ? null : poolType.GetField("SharedMoneyValue", Any);
        var sharedOnMethod = poolType == null ? null : poolType.GetMethod("SharedMoneyEnabled", Any, null, Type.EmptyTypes, null);
        var multiplayerMethod = generalType == null ? null : generalType.GetMethod("IsMultiplayer", Any, null, Type.EmptyTypes, null);
        var money = masterType == null ? null : masterType.GetProperty("money", Any);
        // The first parameter must be the CharacterMaster type, because both patches read money
        // from __0, the first argument.
        if (method == null || parameters.Length == 0 || parameters[0].ParameterType != masterType || pool == null
            || !pool.IsStatic || pool.FieldType != typeof(int) || sharedOnMethod == null || !sharedOnMethod.IsStatic || sharedOnMethod.ReturnType != typeof(bool)
            || multiplayerMethod == null || !multiplayerMethod.IsStatic || multiplayerMethod.ReturnType != typeof(bool)
            || money == null || money.PropertyType != typeof(uint) || money.GetGetMethod(true) == null)
        {
            CompatShieldPatcher.Log.LogWarning("Roulette: expected ItemRoulette or ShareSuite members not found (mod updated?), not applied");
            return false;
        }
        // Cached only after every check passes. The prefix and postfix dereference these fields
        // directly.
        poolField = pool;
        sharedOn = sharedOnMethod;
        multiplayer = multiplayerMethod;
        moneyProperty = money;
        h.Patch(method, prefix: new HarmonyMethod(
            typeof(RouletteSpinCost).GetMethod("Prefix", Any)), postfix: new HarmonyMethod(
            typeof(RouletteSpinCost).GetMethod("Postfix", Any)));
        CompatShieldPatcher.Log.LogInfo("Roulette: paid spins now come out of ShareSuite's shared gold");
        return true;
    }

    // What the pool should hold after the spin: if the spin took money and nothing else changed the
    // pool meanwhile, the pool drops by the same amount, not below zero; otherwise it is left as is.
    internal static int NewPool(uint before, uint after, int poolBefore, int poolNow)
    {
        // Example: money 100 to 70 with the pool still 500 gives 470. If the pool moved meanwhile,
        // say from 500 to 530, 530 is kept. Money 100 to 0 with pool 60 clamps to 0. The long
        // arithmetic keeps a large uint difference from overflowing.
        return after < before && poolNow == poolBefore ? (int)Math.Max(0L, poolNow - ((long)before - after)) : poolNow;
    }

    static void Prefix(object __0, out Snapshot __state)
    {
        // Assigned first, so any early return or exception leaves Active false.
        __state = default;
        try
        {
            // __0 is the first original argument by position. A null master, shared money off, or
            // single player skips the snapshot.
            if (__0 == null || !(bool)sharedOn.Invoke(null, null) || !(bool)multiplayer.Invoke(null, null)) return;
            __state = new Snapshot { Active = true, Money = (uint)moneyProperty.GetValue(__0), Pool = (int)poolField.GetValue(null) };
        }
        catch (Exception e) { WarnOnce(e); }
    }

    static void Postfix(object __0, Snapshot __state)
    {
        if (!__state.Active) return;
        try
        {
            uint after = (uint)moneyProperty.GetValue(__0);
            int poolNow = (int)poolField.GetValue(null);
            int pool = NewPool(__state.Money, after, __state.Pool, poolNow);
            // Equal means no charge applied, so the write and the log line are skipped.
            if (pool == poolNow) return;
            poolField.SetValue(null, pool);
            // The pool changed only when after < before, so this uint subtraction is positive.
            CompatShieldPatcher.Log.LogInfo("Roulette: $" + (__state.Money - after)
                + " charged to the shared gold pool, $" + pool + " left");
        }
        catch (Exception e) { WarnOnce(e); }
    }

    static void WarnOnce(Exception e)
    {
        if (warned) return;
        warned = true;
        CompatShieldPatcher.Log.LogWarning("Roulette: couldn't charge the shared gold pool: " + e.Message);
    }

    internal static void ResetForTest()
    {
        // Clears the run guard, the warning flag and the cached members. harmony and game are
        // kept.
        done = warned = false;
        poolField = null;
        multiplayer = null;
        sharedOn = null;
        moneyProperty = null;
    }
}
