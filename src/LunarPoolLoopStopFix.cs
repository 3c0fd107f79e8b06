using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CompatShield
{
    // WolfoFixes gives the Lunar Cauldron and the Cleansing Pool their idle hum back, but nothing stops that loop when
    // the pool goes away, so it kept running into the lobby. A stopper on each pool plays the matching stop event on
    // the same object when it is disabled or destroyed.
    public static class LunarPoolLoopStopFix
    {
        internal const string PlayEvent = "Play_ui_obj_lunarPool_idle_loop";
        internal const string StopEvent = "Stop_ui_obj_lunarPool_idle_loop";
        internal static Func<string, GameObject, uint> PlaySound;
        internal static int Stopped;
        static bool loggedStopped;
        static bool loggedAddError;

        public static void Apply(Harmony h)
        {
            try
            {
                MethodInfo preStart = Type.GetType("RoR2.ShopTerminalBehavior, RoR2")?.GetMethod("PreStartClient",
                    BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);

                MethodInfo playSound = Type.GetType("RoR2.Util, RoR2")?.GetMethod("PlaySound",
                    BindingFlags.Public | BindingFlags.Static, null,
                    new Type[] { typeof(string), typeof(GameObject) }, null);

                // ReturnType is checked because Delegate.CreateDelegate throws when the method
                // doesn't return uint. If either method is missing, nothing is patched and
                // PlaySound stays null.
                if (preStart == null || playSound == null || playSound.ReturnType != typeof(uint))
                {
                    CompatShieldPatcher.Log.LogWarning("Lunar pool loop fix: RoR2.ShopTerminalBehavior.PreStartClient or Util.PlaySound(string, GameObject) not found (game updated?), not applied");
                    return;
                }

                PlaySound = (Func<string, GameObject, uint>)Delegate.CreateDelegate(
                    typeof(Func<string, GameObject, uint>), playSound);

                h.Patch(preStart, postfix: new HarmonyMethod(typeof(LunarPoolLoopStopFix).GetMethod("PreStartPostfix", BindingFlags.Static | BindingFlags.NonPublic)));

                CompatShieldPatcher.Log.LogInfo("Lunar Cauldron / Cleansing Pool: the idle hum WolfoFixes restores now stops when its pool goes away, instead of following you into the lobby");
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogError("Lunar pool loop fix failed to apply: " + e);
            }
        }

        internal static bool IsLunarPool(string name)
        {
            // This is an ordinal prefix match, so names with Unity's "(Clone)" suffix still count.
            // A null name is never a pool.
            return name != null && (name.StartsWith("LunarCauldron", StringComparison.Ordinal)
                                 || name.StartsWith("ShrineCleanse", StringComparison.Ordinal));
        }

        // attaches a stopper to each lunar pool's terminal as it starts on the client
        static void PreStartPostfix(object __instance)
        {
            try
            {
                Component c = __instance as Component;
                if (c == null || !IsLunarPool(c.name))
                {
                    return;
                }

                GameObject pool = c.gameObject;
                // Keeps each pool to a single stopper, even if this postfix runs for the same
                // object again.
                if (pool.GetComponent<LunarPoolLoopStopper>() == null)
                {
                    pool.AddComponent<LunarPoolLoopStopper>();
                }
            }
            catch (Exception e)
            {
                // logged only once
                if (!loggedAddError)
                {
                    loggedAddError = true;
                    CompatShieldPatcher.Log.LogError("Lunar pool loop fix: couldn't attach the stopper to a pool (shown once): " + e);
                }
            }
        }

        // plays the stop event on the pool's own object
        internal static void StopOn(GameObject pool)
        {
            // PlaySound is null when Apply bailed out. Unity's overloaded null check also turns
            // away a pool that is already destroyed.
            if (pool == null || PlaySound == null)
            {
                return;
            }

            PlaySound(StopEvent, pool);
            // Every stop is counted, but only the first is logged.
            Stopped++;

            if (!loggedStopped)
            {
                loggedStopped = true;
                CompatShieldPatcher.Log.LogInfo("Lunar Cauldron / Cleansing Pool: stopped its idle hum as the pool went away (shown once)");
            }
        }
    }

    public class LunarPoolLoopStopper : MonoBehaviour
    {
        bool done;

        void OnDisable()
        {
            Stop();
        }

        void OnDestroy()
        {
            Stop();
        }

        void Stop()
        {
            // Destroying an active object fires OnDisable and then OnDestroy, and this flag lets
            // the stop play only once. After the first disable the stopper stays spent, even if
            // the pool is enabled again.
            if (done)
            {
                return;
            }
            done = true;
            try
            {
                LunarPoolLoopStopFix.StopOn(gameObject);
            }
            catch
            {
                // Stop() runs inside Unity's OnDisable/OnDestroy callbacks, so nothing may escape from here
            }
        }
    }
}
