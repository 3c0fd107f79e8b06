/*
 * Adjusts drones through reflection on RoR2 types. Apply stores three settings and returns early
 * when all of them leave the game unchanged. Otherwise it looks up the needed fields and methods
 * and subscribes OnGenerate to SceneDirector.onGenerateInteractableCardSelection, but only if
 * every member was found. Each time that event fires, the first call scales the health of catalog
 * drone bodies. Then categories whose name contains "Drone" get their selection weight multiplied,
 * and their cards lose the minimum stage requirement and have their bodies scaled. Drone combiner
 * cards in any category are logged. The shared scaled set ensures each body prefab is multiplied
 * at most once. Errors inside the handler are logged once and swallowed.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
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
    // Can let drone cards spawn from the first stage, scales how often drone categories are
    // picked and scales the health of drone bodies.
    public static class DroneTweak
    {
        /// <summary>
        /// Finds members regardless of visibility and whether they are static.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        private static bool noMinStage;
        /// <summary>
        /// Field of DirectorCardCategorySelection that holds its array of categories.
        /// </summary>
        private static FieldInfo categories;
        private static FieldInfo catName;
        private static FieldInfo catWeight;
        private static FieldInfo catCards;
        private static FieldInfo cardMinStage;
        private static FieldInfo spawnPrefab;
        private static FieldInfo droneBody;
        private static FieldInfo droneRemote;
        private static FieldInfo baseHealth;
        private static FieldInfo levelHealth;
        private static FieldInfo summonMaster;
        private static FieldInfo masterBody;
        /// <summary>
        /// Parameterless DirectorCard.GetSpawnCard, used to get the spawn card's object name and
        /// prefab.
        /// </summary>
        private static MethodInfo getSpawnCard;
        private static MethodInfo findBody;
        /// <summary>
        /// Static DroneCatalog.allDroneDefs, read with a null target in ScaleCatalog.
        /// </summary>
        private static PropertyInfo allDrones;
        private static Type bodyType;
        private static Type summonType;
        private static Type masterType;
        /// <summary>
        /// ScaleCatalog runs only on the first generated selection.
        /// </summary>
        private static bool catalogDone;
        private static bool errorLogged;

        public static void Apply(Assembly ror2, bool noMinimumStage, float spawnMult, float healthMult)
        {
            try
            {
                noMinStage = noMinimumStage;
                // A negative spawn factor falls back to 1. Zero is accepted and makes drone
                // categories' weight zero.
                spawn = spawnMult >= 0f ? spawnMult : 1f;
                // Health must be positive; 0 or below means no change.
                health = healthMult > 0f ? healthMult : 1f;
                // Compares with a 0.001 tolerance, so 1.0005 counts as 1. Returning here means the
                // event handler is never added.
                if (noMinStage == false && Math.Abs(spawn - 1f) < 0.001f && Math.Abs(health - 1f) < 0.001f)
                {
                    return;
                }
                Type selType = ror2 == null ? null : ror2.GetType("RoR2.DirectorCardCategorySelection");
                Type catType = ror2 == null ? null : ror2.GetType("RoR2.DirectorCardCategorySelection+Category");
                Type cardType = ror2 == null ? null : ror2.GetType("RoR2.DirectorCard");
                Type droneDef = ror2 == null ? null : ror2.GetType("RoR2.DroneDef");
                bodyType = ror2 == null ? null : ror2.GetType("RoR2.CharacterBody");
                summonType = ror2 == null ? null : ror2.GetType("RoR2.SummonMasterBehavior");
                masterType = ror2 == null ? null : ror2.GetType("RoR2.CharacterMaster");
                categories = selType == null ? null : selType.GetField("categories", Any);
                catName = catType == null ? null : catType.GetField("name", Any);
                catWeight = catType == null ? null : catType.GetField("selectionWeight", Any);
                catCards = catType == null ? null : catType.GetField("cards", Any);
                cardMinStage = cardType == null ? null : cardType.GetField("minimumStageCompletions", Any);
                getSpawnCard = cardType == null ? null : cardType.GetMethod("GetSpawnCard", Any, null, Type.EmptyTypes, null);
                // The nested conditionals avoid a null dereference when RoR2.SpawnCard is missing,
                // at the cost of a second GetType call.
                spawnPrefab = ror2 == null ? null : ror2.GetType("RoR2.SpawnCard") == null ? null : ror2.GetType("RoR2.SpawnCard").GetField("prefab", Any);
                droneBody = droneDef == null ? null : droneDef.GetField("bodyPrefab", Any);
                droneRemote = droneDef == null ? null : droneDef.GetField("remoteOpBody", Any);
                baseHealth = bodyType == null ? null : bodyType.GetField("baseMaxHealth", Any);
                levelHealth = bodyType == null ? null : bodyType.GetField("levelMaxHealth", Any);
                summonMaster = summonType == null ? null : summonType.GetField("masterPrefab", Any);
                masterBody = masterType == null ? null : masterType.GetField("bodyPrefab", Any);
                allDrones = ror2 == null ? null : ror2.GetType("RoR2.DroneCatalog") == null ? null : ror2.GetType("RoR2.DroneCatalog").GetProperty("allDroneDefs", Any);
                findBody = ror2 == null ? null : ror2.GetType("RoR2.BodyCatalog") == null ? null : ror2.GetType("RoR2.BodyCatalog").GetMethod("FindBodyPrefab", Any, null, new Type[] { typeof(string) }, null);
                EventInfo generate = ror2 == null ? null : ror2.GetType("RoR2.SceneDirector") == null ? null : ror2.GetType("RoR2.SceneDirector").GetEvent("onGenerateInteractableCardSelection", Any);
                // Every member is required, so the tweak is either fully hooked or not hooked at
                // all.
                if (generate == null || categories == null || catName == null || catWeight == null || catCards == null || cardMinStage == null || getSpawnCard == null || spawnPrefab == null || droneBody == null || droneRemote == null || baseHealth == null || levelHealth == null || summonMaster == null || masterBody == null || allDrones == null || findBody == null)
                {
                    CompatShieldPatcher.Log.LogWarning("Drones: expected game members not found, not applied");
                    return;
                }
                // The handler is static, hence the null target. CreateDelegate throws if
                // OnGenerate's (object, object) signature can't bind to the event's handler type,
                // and the catch below logs that.
                generate.AddEventHandler(null, Delegate.CreateDelegate(generate.EventHandlerType, typeof(DroneTweak).GetMethod("OnGenerate", BindingFlags.NonPublic | BindingFlags.Static)));
                CompatShieldPatcher.Log.LogInfo("Drones: no minimum stage=" + noMinStage + ", " + spawn + "x as likely per stage pick, " + health + "x health");
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogError("Drone tweak failed to apply: " + e);
            }
        }

        private static void OnGenerate(object director, object selection)
        {
            try
            {
                if (catalogDone == false)
                {
                    // The flag is set before scaling, so an exception in ScaleCatalog is not
                    // retried on every stage.
                    catalogDone = true;
                    ScaleCatalog();
                }
                Array cats = categories.GetValue(selection) as Array;
                if (cats == null)
                {
                    return;
                }
                for (int i = 0; i < cats.Length; i++)
                {
                    object cat = cats.GetValue(i);
                    string category = catName.GetValue(cat) as string;
                    bool inDrones = IsDroneCategory(category);
                    if (inDrones)
                    {
                        // Unboxes the weight as float; for example, 2 × a spawn factor of 1.5
                        // gives 3.
                        catWeight.SetValue(cat, (float)catWeight.GetValue(cat) * spawn);
                        cats.SetValue(cat, i);   // the category is a boxed copy, write it back
                    }
                    Array cards = catCards.GetValue(cat) as Array;
                    if (cards != null)
                    {
                        foreach (object card in cards)
                        {
                            if (card == null)
                            {
                                continue;
                            }
                            // Runs for every card, so a combiner in a non-drone category is still
                            // logged; only drone categories pass the factor on.
                            NoteCombiner(card, category, inDrones);
                            if (inDrones)
                            {
                                HandleCard(card);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (errorLogged == false)
                {
                    errorLogged = true;
                    CompatShieldPatcher.Log.LogError("Drones: couldn't adjust a stage's drones (logged once): " + e);
                }
            }
        }

        // Drone bodies that are scaled by name besides those in the drone catalog.
        private static readonly string[] ItemDroneBodies = { "BackupDroneBody", "DroneCommanderBody" };
        /// <summary>
        /// Defaults of 1 mean no change until Apply sets them.
        /// </summary>
        private static float spawn = 1f;
        private static float health = 1f;
        /// <summary>
        /// Body prefabs already multiplied, kept across all events so health never compounds stage
        /// after stage.
        /// </summary>
        private static readonly HashSet<UnityEngine.GameObject> scaled = new HashSet<UnityEngine.GameObject>();
        /// <summary>
        /// Log-once keys shared by card names and combiner categories; the "combiner:" prefix keeps
        /// the two apart.
        /// </summary>
        private static readonly HashSet<string> unlockedLogged = new HashSet<string>();

        internal static bool IsCombiner(string cardName)
        {
            // Case-insensitive substring match; a null name is never a combiner.
            return cardName != null && cardName.IndexOf("DroneCombiner", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static bool IsDroneCategory(string name)
        {
            // Case-insensitive substring, so "Drones" or "droneCategory" both match.
            return name != null && name.IndexOf("Drone", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Logs which category each drone combiner card is in and passes the drone category
        // factor on when it is in a drone category.
        private static void NoteCombiner(object card, string category, bool inDroneCategory)
        {
            // The null-conditional gives a null name when there is no spawn card, and IsCombiner
            // then rejects it.
            string name = (getSpawnCard.Invoke(card, null) as UnityEngine.Object)?.name;
            if (IsCombiner(name) == false)
            {
                return;
            }
            if (inDroneCategory)
            {
                // Only set from a drone category, so a combiner elsewhere leaves that factor
                // untouched.
                InteractableWeightTweak.combinerCategoryFactor = spawn;
            }
            if (unlockedLogged.Add("combiner:" + category))
            {
                CompatShieldPatcher.Log.LogInfo("Drones: " + name + " is in category '" + category + "', needs " + cardMinStage.GetValue(card) + " stages cleared");
            }
        }

        private static void HandleCard(object card)
        {
            object spawnCard = getSpawnCard.Invoke(card, null);
            // Only cards with a positive minimum are changed, and each name is logged once before
            // the requirement is cleared.
            if (noMinStage && (int)cardMinStage.GetValue(card) > 0)
            {
                string name = (spawnCard as UnityEngine.Object)?.name ?? "a drone card";
                if (unlockedLogged.Add(name))
                {
                    CompatShieldPatcher.Log.LogInfo("Drones: " + name + " can now spawn from stage 1 (needed " + cardMinStage.GetValue(card) + " stages cleared)");
                }
                cardMinStage.SetValue(card, 0);
            }
            // The stage change above happens even when health is unchanged; body scaling needs
            // both a non-neutral factor and a spawn card.
            if (Math.Abs(health - 1f) < 0.001f || spawnCard == null)
            {
                return;
            }
            // Follows the chain spawn card prefab → SummonMasterBehavior → master prefab →
            // CharacterMaster → body prefab. A missing link at any step skips scaling silently.
            UnityEngine.GameObject prefab = spawnPrefab.GetValue(spawnCard) as UnityEngine.GameObject;
            UnityEngine.Component summonComp = prefab == null ? null : prefab.GetComponent(summonType);
            UnityEngine.GameObject mprefab = summonComp == null ? null : summonMaster.GetValue(summonComp) as UnityEngine.GameObject;
            UnityEngine.Component mcomp = mprefab == null ? null : mprefab.GetComponent(masterType);
            if (mcomp != null)
            {
                UnityEngine.GameObject body = masterBody.GetValue(mcomp) as UnityEngine.GameObject;
                ScaleBody(body);
            }
        }

        // Drone prefabs from the catalog, including the remote-op bodies, are scaled once.
        private static void ScaleCatalog()
        {
            // Neutral health means no catalog body needs work.
            if (Math.Abs(health - 1f) < 0.001f)
            {
                return;
            }
            System.Collections.IEnumerable defs = allDrones.GetValue(null, null) as System.Collections.IEnumerable;
            if (defs != null)
            {
                foreach (object def in defs)
                {
                    if (def == null)
                    {
                        continue;
                    }
                    // Both the normal body and the remote-op body of each drone def are scaled;
                    // nulls are dropped in ScaleBody.
                    ScaleBody(droneBody.GetValue(def) as UnityEngine.GameObject);
                    ScaleBody(droneRemote.GetValue(def) as UnityEngine.GameObject);
                }
            }
            foreach (string name in ItemDroneBodies)
            {
                // FindBodyPrefab looks these bodies up by name; a null result is ignored by
                // ScaleBody.
                ScaleBody(findBody.Invoke(null, new object[] { name }) as UnityEngine.GameObject);
            }
        }

        private static void ScaleBody(UnityEngine.GameObject prefab)
        {
            // The prefab is recorded before the component check, so a prefab without a
            // CharacterBody is not inspected again either.
            if (prefab == null || scaled.Add(prefab) == false)
            {
                return;
            }
            UnityEngine.Component c = prefab.GetComponent(bodyType);
            if (c == null)
            {
                return;
            }
            // For example, base 100 with health 1.5 becomes 150. The per-level value is multiplied
            // too, so growth keeps the same ratio.
            float before = (float)baseHealth.GetValue(c);
            baseHealth.SetValue(c, before * health);
            levelHealth.SetValue(c, (float)levelHealth.GetValue(c) * health);
            CompatShieldPatcher.Log.LogInfo("Drones: " + prefab.name + " health " + before.ToString("0.#") + " -> " + (before * health).ToString("0.#"));
        }
    }
}
