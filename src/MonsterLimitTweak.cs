/*
 * Enforces one live-enemy cap by patching two methods it finds through reflection. Apply resolves
 * the team, summon and Multitudes members and adds Harmony prefixes to MasterSummon.Perform and to
 * Multitudes' SpawnDuplicate; if any required member is missing, nothing is patched. PerformPrefix
 * writes the cap into the Monster TeamDef's softCharacterLimit before each summon. DuplicatePrefix
 * counts the members of the target team and skips the copy once that count reaches the cap. Both
 * prefixes share the cached Monster team value and TeamDef, and each kind of error is logged only
 * once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CompatShield
{
    // Keeps enemies under one cap: before every summon the Monster team's limit is set to the
    // configured maximum, and Multitudes' spawn copies are held back once their team reaches it.
    public static class MonsterLimitTweak
    {
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        private static int limit;
        /// <summary>
        /// Boxed TeamIndex.Monster from Enum.Parse. It is the argument passed to GetTeamDef, and
        /// the fallback team when a request carries no override.
        /// </summary>
        private static object monsterTeam;
        /// <summary>
        /// Cached TeamDef. It is filled on the first summon where GetTeamDef returns non-null and
        /// is retried on every summon until then.
        /// </summary>
        private static object monsterDef;
        private static MethodInfo getTeamDef;
        private static MethodInfo getTeamMembers;
        private static MethodInfo getLiftSetting;
        private static FieldInfo softLimit;
        private static FieldInfo teamOverride;
        private static bool liftChecked;
        /// <summary>
        /// Counts every held-back copy; only the first increment triggers the log line.
        /// </summary>
        private static int skippedCopies;
        private static bool limitChangeLogged;
        private static readonly HashSet<string> errors = new HashSet<string>();

        public static void Apply(Harmony h, Assembly ror2, Assembly multitudes, int max)
        {
            try
            {
                var teamIndex = ror2?.GetType("RoR2.TeamIndex");
                getTeamDef = ror2?.GetType("RoR2.TeamCatalog")?.GetMethod("GetTeamDef", Any, null, new[] { teamIndex }, null);
                softLimit = ror2?.GetType("RoR2.TeamDef")?.GetField("softCharacterLimit", Any);
                getTeamMembers = ror2?.GetType("RoR2.TeamComponent")?.GetMethod("GetTeamMembers", Any, null, new[] { teamIndex }, null);
                teamOverride = ror2?.GetType("RoR2.DirectorSpawnRequest")?.GetField("teamIndexOverride", Any);
                var perform = ror2?.GetType("RoR2.MasterSummon")?.GetMethod("Perform", Any, null, Type.EmptyTypes, null);
                // Unlike ror2, multitudes is dereferenced directly, so a null assembly throws here
                // and ends in the catch's error log.
                var multitudesType = multitudes.GetType("SnoresvilleMultitudes.MultitudesNoPriceScale");
                var duplicate = multitudesType?.GetMethod("SpawnDuplicate", Any);
                // The lift setting is optional: it is left out of the required-member check below
                // and only drives a warning.
                getLiftSetting = multitudesType?.GetProperty("ConfigLiftMonsterLimit", Any)?.GetGetMethod(true);

                if (teamIndex == null || getTeamDef == null || softLimit == null || getTeamMembers == null
                    || teamOverride == null || perform == null || duplicate == null)
                {
                    CompatShieldPatcher.Log.LogWarning("Monster limit: expected game/Multitudes members not found, not applied");
                    return;
                }

                limit = max;
                // Parse throws if the enum has no Monster member, and the catch then reports the
                // tweak as not applied.
                monsterTeam = Enum.Parse(teamIndex, "Monster");
                h.Patch(perform, prefix: new HarmonyMethod(
                    typeof(MonsterLimitTweak).GetMethod("PerformPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                h.Patch(duplicate, prefix: new HarmonyMethod(
                    typeof(MonsterLimitTweak).GetMethod("DuplicatePrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                CompatShieldPatcher.Log.LogInfo($"Multitudes: enemies capped at {max} alive at once (its copies included)");
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogError("Monster limit failed to apply: " + e);
            }
        }

        // the game's cap, enforced for every spawn. The live limit lives on the Monster team's TeamDef,
        // so that is where the raised limit has to be set.
        private static void PerformPrefix()
        {
            try
            {
                monsterDef = monsterDef ?? getTeamDef.Invoke(null, new[] { monsterTeam });
                if (monsterDef == null)
                {
                    return;
                }

                var current = (int)softLimit.GetValue(monsterDef);
                // Skips the write when the value already matches. If anything else changes the
                // limit between summons, the next summon sets it back.
                if (current == limit)
                {
                    return;
                }

                softLimit.SetValue(monsterDef, limit);
                if (!limitChangeLogged)
                {
                    limitChangeLogged = true;
                    CompatShieldPatcher.Log.LogInfo($"Game's enemy limit set to {limit} (it was {current})");
                }
            }
            catch (Exception e)
            {
                Once("perform", "Monster limit: couldn't set the game's limit: " + e);
            }
        }

        // Multitudes' copies: held back at the cap.
        private static bool DuplicatePrefix(object request, ref GameObject __result)
        {
            try
            {
                CheckLiftOnce();

                // The request's team override is used when set; when it reads as null, the Monster
                // team is counted instead.
                var team = teamOverride.GetValue(request) ?? monsterTeam;
                // Example with limit 40: 39 members lets the original run and the copy spawns,
                // while 40 or more holds it back.
                if (((ICollection)getTeamMembers.Invoke(null, new[] { team })).Count < limit)
                {
                    return true;
                }

                // Returning false makes Harmony skip SpawnDuplicate, so its caller receives this
                // null GameObject as the result.
                __result = null;
                if (skippedCopies++ == 0)
                {
                    CompatShieldPatcher.Log.LogInfo($"Multitudes: copies paused at {limit} enemies (shown once)");
                }
                return false;
            }
            catch (Exception e)
            {
                Once("duplicate", "Monster limit: couldn't check a Multitudes copy, letting it spawn: " + e);
                // On failure the copy is let through. This also covers an exception thrown inside
                // CheckLiftOnce.
                return true;
            }
        }

        private static void CheckLiftOnce()
        {
            if (liftChecked)
            {
                return;
            }
            // Set before the setting is read, so a failure while reading it is not retried on
            // later copies.
            liftChecked = true;

            var setting = getLiftSetting?.Invoke(null, null);
            // Reads Value from whatever object the property returns. The warning fires only for a
            // boxed true; a missing property or a value of another type stays silent.
            var value = setting?.GetType().GetProperty("Value")?.GetValue(setting);
            if (value is bool && (bool)value)
            {
                CompatShieldPatcher.Log.LogWarning("Multitudes' Lift Monster Limit is on, so normal spawns ignore the limit "
                                                   + $"and only its copies stop at {limit}. Set Lift Monster Limit = false for the full cap.");
            }
        }

        private static void Once(string key, string message)
        {
            // Keyed by call site, so each prefix logs at most one error no matter how often it
            // fails.
            if (errors.Add(key))
            {
                CompatShieldPatcher.Log.LogError(message + " (logged once)");
            }
        }
    }
}
