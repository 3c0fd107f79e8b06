/*
 * Keeps AudioOverlapFix from dropping sound stop events, using three Harmony patches. A postfix on
 * AkSoundEngine.GetIDFromString remembers the ids of names starting with "Stop_". Prefixes on
 * AudioOverlapFix's shouldPostEvent(string) and tryPlaySound(uint) skip the original and return
 * true for a stop name or a remembered stop id. The id check only knows ids that were converted
 * through GetIDFromString after the patch was installed. All three target methods must exist or
 * nothing is patched.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.SceneManagement;

namespace CompatShield
{
    // AudioOverlapFix drops event posts that come too close together, which can also drop the
    // Stop_ events that end a sound and leave it looping. Stop events now always pass its checks,
    // by event name and by event id.
    public static class StopSoundFix
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        /// <summary>
        /// Ids of stop events seen so far; every read and write locks the set itself.
        /// </summary>
        private static readonly HashSet<uint> stopIds = new HashSet<uint>();
        /// <summary>
        /// Counts stop events let through; only the first one is logged.
        /// </summary>
        private static int passed;

        public static void Apply(Harmony h, Assembly audioOverlapFix, Assembly wwise)
        {
            try
            {
                // Null-conditionals turn a missing type into a null method, which is caught by the
                // check below.
                MethodInfo gate = audioOverlapFix.GetType("AudioOverlapFix.SoundEnginePatcher")?.GetMethod("shouldPostEvent", Any, null, new Type[] { typeof(string) }, null);
                MethodInfo tryPlay = audioOverlapFix.GetType("AudioOverlapFix.Main")?.GetMethod("tryPlaySound", Any, null, new Type[] { typeof(uint) }, null);
                MethodInfo getId = wwise == null ? null : wwise.GetType("AkSoundEngine")?.GetMethod("GetIDFromString", Any, null, new Type[] { typeof(string) }, null);
                if (gate == null || tryPlay == null || getId == null)
                {
                    CompatShieldPatcher.Log.LogWarning("AudioOverlapFix stop fix: expected members not found, not applied");
                    return;
                }
                // The id recorder only learns ids resolved after this point.
                h.Patch(getId, postfix: Method("RecordStopId"));
                h.Patch(gate, prefix: Method("ByNamePrefix"));
                h.Patch(tryPlay, prefix: Method("ByIdPrefix"));
                CompatShieldPatcher.Log.LogInfo("AudioOverlapFix: stop events always go through now, so looping sounds can end");
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogError("AudioOverlapFix stop fix failed to apply: " + e);
            }
        }

        private static HarmonyMethod Method(string name)
        {
            return new HarmonyMethod(typeof(StopSoundFix).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static));
        }

        private static bool IsStop(string eventName)
        {
            // Case-insensitive prefix, so "stop_music" also matches.
            return eventName != null && eventName.StartsWith("Stop_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Harmony binds the parameters by name: in_pszString is the event name passed in, and
        /// __result is the id returned.
        /// </summary>
        private static void RecordStopId(string in_pszString, uint __result)
        {
            if (IsStop(in_pszString))
            {
                lock (stopIds)
                {
                    stopIds.Add(__result);
                }
            }
        }

        private static bool ByNamePrefix(string eventName, ref bool __result)
        {
            if (IsStop(eventName) == false)
            {
                return true;
            }
            // Skipping the original and reporting true means the stop event is always posted.
            __result = true;
            Noted();
            return false;
        }

        /// <summary>
        /// eventID must keep the patched method's parameter name for Harmony to bind it.
        /// </summary>
        private static bool ByIdPrefix(uint eventID, ref bool __result)
        {
            bool stop;
            lock (stopIds)
            {
                stop = stopIds.Contains(eventID);
            }
            if (stop == false)
            {
                return true;
            }
            __result = true;
            Noted();
            return false;
        }

        private static void Noted()
        {
            // The post-increment makes the test true only on the first call.
            if (passed++ == 0)
            {
                CompatShieldPatcher.Log.LogInfo("AudioOverlapFix: first stop event let through (shown once)");
            }
        }
    }
}
