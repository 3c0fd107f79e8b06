/*
 * Raises the spawn credits earned by a stage's combat directors by scaling each one's
 * creditMultiplier as it wakes. Apply resolves CombatDirector's creditMultiplier field and Awake
 * method, plus the SceneDirector and DirectorCore types, and patches Awake with a prefix; it needs
 * at least one of those two holder types. AwakePrefix asks IsStageSpawner whether the director
 * sits on such a holder and, if so, multiplies the field before the original Awake runs. Directors
 * on any other object keep their own value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CompatShield
{
    public static class SpawnCreditTweak
    {
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        private static float multiplier;
        private static FieldInfo creditMultiplier;
        /// <summary>
        /// Either holder type may be null after Apply; OnDirectorObject then tests only the other
        /// one.
        /// </summary>
        private static Type sceneDirector;
        private static Type directorCore;
        private static readonly HashSet<string> errors = new HashSet<string>();
        /// <summary>
        /// Counts scaled directors; only the first two are logged.
        /// </summary>
        private static int logged;

        // combat directors that belong to a stage: those on an object that also holds a SceneDirector
        // or a DirectorCore. The holders are Unity components, so the null test has to reach the native object.
        private static bool OnDirectorObject(object director)
        {
            Component component = director as Component;
            return component != null
                   && ((sceneDirector != null && component.GetComponent(sceneDirector) != null)
                       || (directorCore != null && component.GetComponent(directorCore) != null));
        }

        // internal so a test can swap in a check that touches nothing in the game
        internal static Func<object, bool> IsStageSpawner = OnDirectorObject;

        public static void Apply(Harmony h, Assembly ror2, float mult)
        {
            try
            {
                var combatDirector = ror2?.GetType("RoR2.CombatDirector");
                creditMultiplier = combatDirector?.GetField("creditMultiplier", Any);
                sceneDirector = ror2?.GetType("RoR2.SceneDirector");
                directorCore = ror2?.GetType("RoR2.DirectorCore");
                var awake = combatDirector?.GetMethod("Awake", Any, null, Type.EmptyTypes, null);

                // Apply proceeds when at least one of the two holder types exists, because the
                // stage check can work with either.
                if (creditMultiplier == null || awake == null || (sceneDirector == null && directorCore == null))
                {
                    CompatShieldPatcher.Log.LogWarning("Spawn credits: expected game members not found, not applied");
                    return;
                }

                // Stored as given, with no range check.
                multiplier = mult;
                h.Patch(awake, prefix: new HarmonyMethod(
                    typeof(SpawnCreditTweak).GetMethod("AwakePrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                CompatShieldPatcher.Log.LogInfo($"Spawns: the stage's regular spawners earn {mult}x credits");
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogError("Spawn credit tweak failed to apply: " + e);
            }
        }

        // only the stage's regular spawners; every other director keeps its own credits
        private static void AwakePrefix(object __instance)
        {
            try
            {
                // Goes through the delegate rather than calling OnDirectorObject directly, so a
                // replacement check takes effect here.
                if (!IsStageSpawner(__instance))
                {
                    return;
                }

                var current = (float)creditMultiplier.GetValue(__instance);
                // Multiplies rather than overwrites, so the director's own value stays in
                // proportion: 1.5 with multiplier 2 becomes 3, logged as 1.5x -> 3x.
                creditMultiplier.SetValue(__instance, current * multiplier);
                // logged++ < 2 holds only for 0 and 1, so at most two lines appear.
                if (logged++ < 2)
                {
                    CompatShieldPatcher.Log.LogInfo($"Spawns: {Describe(__instance)} credits {current:0.##}x -> {current * multiplier:0.##}x");
                }
            }
            catch (Exception e)
            {
                // A failure leaves the director's credit multiplier unchanged, and only the first
                // failure is logged.
                if (errors.Add("awake"))
                {
                    CompatShieldPatcher.Log.LogError("Spawn credits: couldn't scale a spawner (logged once): " + e);
                }
            }
        }

        private static string Describe(object director)
        {
            Component c = director as Component;
            // ReferenceEquals only tests whether the cast succeeded; a director that isn't a
            // Component reports its type name instead.
            return ReferenceEquals(c, null) ? director.GetType().Name : GameObjectName(c);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string GameObjectName(Component c)
        {
            return c.gameObject.name;
        }
    }
}
