/*
 * Two Harmony patches on the game's Sacrifice artifact manager, each found by reflection in the
 * game assembly passed to its Apply. SacrificeKeepTweak adds a prefix to the
 * interactable-selection handler. Apply parses the prefix list and factor, Bind caches the
 * reflected members, and Prefix runs Adjust on each stage's category selection. SacrificeDropTweak
 * rewrites the per-kill handler's IL so the chance handed to its single CheckRoll call first
 * passes through Scale. Both classes log failures instead of throwing, and they keep static state
 * across calls: cleared and logged names, the matched flag and the once-only flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;

namespace CompatShield {
    // With Sacrifice on, interactable spawn cards flagged
    // skipSpawnWhenSacrificeArtifactEnabled are left out of each stage's
    // selection. KeepInteractables takes a list of name prefixes; a flagged
    // card whose name starts with one of them has its flag cleared and its
    // weight scalar brought to at least 1. Categories that keep some of their
    // cards while losing others get their weight multiplied by the configured
    // factor, so the kept choices come up more often.
    public static class SacrificeKeepTweak {
        /// <summary>
        /// Covers every access level and both instance and static members, so lookups find game
        /// members whatever their visibility.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic |
                                 BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Prefixes to keep; when empty, Apply returns before patching anything.
        /// </summary>
        static string[] keep = new string[0];
        static float keptWeight = 1f;
        /// <summary>
        /// Names of cards whose flag Adjust cleared; the cleared flag stays on the spawn card
        /// object, so later stages use this set to still count those cards as kept.
        /// </summary>
        static readonly HashSet<string> cleared =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys already reported, card names or "category:" plus a category name; the set is only
        /// emptied by ResetForTest, so each key is logged once per process.
        /// </summary>
        static readonly HashSet<string> logged =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Splits on commas, semicolons, spaces and tabs, drops empty pieces and removes
        /// case-insensitive duplicates, keeping the first: "Shrine, shrine;Chest" gives ["Shrine",
        /// "Chest"]; null gives an empty array.
        /// </summary>
        internal static string[] ParseList(string raw) {
            return (raw ?? "").Split(new[] { ',', ';', ' ', '\t' },
                    StringSplitOptions.RemoveEmptyEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Case-insensitive prefix match: "Shrine" matches "ShrineChance" but not "SmallShrine".
        /// </summary>
        static bool Listed(string cardName) {
            return Array.Exists(keep, k =>
                cardName.StartsWith(k, StringComparison.OrdinalIgnoreCase));
        }

        static void Configure(string list, float weight) {
            keep = ParseList(list);
            // Negative and NaN factors fall back to 1; 0 is accepted and zeroes every mixed
            // category's weight.
            keptWeight = weight >= 0f ? weight : 1f;
        }

        /// <summary>
        /// Resets all static state except the members cached by Bind.
        /// </summary>
        internal static void ResetForTest(string list, float weight) {
            Configure(list, weight);
            errorLogged = false;
            cleared.Clear();
            logged.Clear();
        }

        /// <summary>
        /// Null types are tolerated through ?.; the result is true only when all seven members were
        /// found, and Adjust relies on that.
        /// </summary>
        internal static bool Bind(Type selection, Type category, Type card,
                Type spawnCard) {
            categories = selection?.GetField("categories", Any);
            catName = category?.GetField("name", Any);
            catWeight = category?.GetField("selectionWeight", Any);
            catCards = category?.GetField("cards", Any);
            getSpawnCard = card?.GetMethod("GetSpawnCard", Any, null,
                Type.EmptyTypes, null);
            skipFlag = spawnCard?.GetField(
                "skipSpawnWhenSacrificeArtifactEnabled", Any);
            weightScalar = spawnCard?.GetField(
                "weightScalarWhenSacrificeArtifactEnabled", Any);
            spawnCardType = spawnCard;
            return categories != null && catName != null && catWeight != null
                && catCards != null && getSpawnCard != null && skipFlag != null
                && weightScalar != null;
        }

        static FieldInfo categories, catName, catWeight, catCards, skipFlag,
            weightScalar;
        static MethodInfo getSpawnCard;
        static Type spawnCardType;
        /// <summary>
        /// Replaceable name lookup; the default returns null for anything that isn't a
        /// UnityEngine.Object.
        /// </summary>
        internal static Func<object, string> NameOf =
            sc => (sc as UnityEngine.Object)?.name;
        static bool errorLogged;

        public static void Apply(Harmony h, Assembly ror2, string list,
                float weight) {
            try {
                Configure(list, weight);
                if (keep.Length == 0) return;
                var selType = ror2?.GetType(
                    "RoR2.DirectorCardCategorySelection");
                var sceneDir = ror2?.GetType("RoR2.SceneDirector");
                // Picks the overload whose parameters are exactly (SceneDirector,
                // DirectorCardCategorySelection); if either type is missing, mi stays null.
                var mi = selType == null || sceneDir == null ? null
                    : ror2.GetType("RoR2.Artifacts.SacrificeArtifactManager")
                        ?.GetMethod("OnGenerateInteractableCardSelection",
                            Any, null,
                            new[] { sceneDir, selType }, null);
                if (mi == null || !Bind(selType,
                        ror2.GetType("RoR2.DirectorCardCategorySelection+Category"),
                        ror2.GetType("RoR2.DirectorCard"),
                        ror2.GetType("RoR2.InteractableSpawnCard"))) {
                    CompatShieldPatcher.Log.LogWarning(
                        "Sacrifice interactables: expected game members not "
                        + "found, not applied");
                    return;
                }
                // Harmony fills prefix parameters by name, so the patched method's parameter must
                // be called dccs.
                h.Patch(mi, prefix: new HarmonyMethod(typeof(SacrificeKeepTweak)
                    .GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic)));
                CompatShieldPatcher.Log.LogInfo(
                    "Sacrifice: these interactables stay on: " + string.Join(", ", keep)
                    + " (categories that also lose cards at x" + keptWeight + " weight)");
            } catch (Exception e) {
                CompatShieldPatcher.Log.LogError(
                    "Sacrifice interactable exceptions failed to apply: " + e);
            }
        }

        /// <summary>
        /// The prefix returns void, so the game's method always runs; exceptions are caught here
        /// and only the first is logged.
        /// </summary>
        static void Prefix(object dccs) {
            try { Adjust(dccs); }
            catch (Exception e) {
                if (!errorLogged) {
                    errorLogged = true;
                    CompatShieldPatcher.Log.LogError(
                        "Sacrifice interactables: couldn't adjust a stage "
                        + "(logged once): " + e);
                }
            }
        }

        internal static void Adjust(object selection) {
            // A null categories array leaves the selection untouched.
            var cats = categories.GetValue(selection) as Array;
            if (cats == null) return;
            var keptAdded = new List<string>();
            var blockedAdded = new List<string>();
            var boostedCats = new List<(string cat, float from, float to)>();
            // Summed weight of the categories that can still spawn something;
            // each boosted category's share of it is logged.
            float total = 0;
            for (int c = 0; c < cats.Length; c++) {
                object cat = cats.GetValue(c);
                string catN = catName.GetValue(cat) as string ?? "?";
                var cards = catCards.GetValue(cat) as Array;
                if (cards == null) continue;
                // sawKept: the category holds a listed card; sawBlocked: it still holds a skipped
                // card; canSpawn: it can still produce something.
                bool sawKept = false, sawBlocked = false, canSpawn = false;
                float origWeight, newWeight;
                foreach (var card in cards) {
                    if (card == null) continue;
                    object spawnCard = getSpawnCard.Invoke(card, null);
                    // Null spawn cards are handled here too and also count as spawnable.
                    if (spawnCard == null || !spawnCardType.IsInstanceOfType(spawnCard)) {
                        // Another card kind (e.g. a direct spawn card): we
                        // don't know what skipping it does, leave it alone.
                        canSpawn = true;
                        continue;
                    }
                    string cardName = NameOf(spawnCard) ?? "?";
                    // Only flagged cards are changed; a listed card gets its flag cleared, and its
                    // scalar is raised to 1 when it is 0 or below, so a kept card can be chosen.
                    if ((bool)skipFlag.GetValue(spawnCard)) {
                        if (Listed(cardName)) {
                            skipFlag.SetValue(spawnCard, false);
                            if ((float)weightScalar.GetValue(spawnCard) <= 0f)
                                weightScalar.SetValue(spawnCard, 1f);
                            cleared.Add(cardName);
                            sawKept = canSpawn = true;
                            if (logged.Add(cardName)) keptAdded.Add(catN + "/" + cardName);
                        } else {
                            sawBlocked = true;
                            if (logged.Add(cardName)) blockedAdded.Add(catN + "/" + cardName);
                        }
                    } else {
                        // A card cleared on an earlier stage arrives unflagged; the cleared set
                        // still counts it as kept.
                        canSpawn = true;
                        if (cleared.Contains(cardName)) sawKept = true;
                    }
                }
                origWeight = (float)catWeight.GetValue(cat);
                newWeight = origWeight;
                // Only mixed categories change: weight 2 with factor 3 becomes 6.
                if (sawKept && sawBlocked) {
                    // A factor within 0.001 of 1 skips the write, but the category is still
                    // logged.
                    if (Math.Abs(keptWeight - 1f) > 0.001f) {
                        newWeight = origWeight * keptWeight;
                        catWeight.SetValue(cat, newWeight);
                        // GetValue returns a boxed copy when the element type is a struct, so the
                        // changed copy is written back into the array.
                        cats.SetValue(cat, c);
                    }
                    if (logged.Add("category:" + catN))
                        boostedCats.Add((catN, origWeight, newWeight));
                }
                // The total uses adjusted weights and only counts categories that can still spawn
                // something.
                if (canSpawn) total += newWeight;
            }
            // Share example: a boosted weight of 6 out of a total of 20 is logged as 30%.
            foreach (var b in boostedCats)
                CompatShieldPatcher.Log.LogInfo(
                    "Sacrifice: category " + b.cat + " keeps some cards and loses others, weight "
                    + b.from + " now " + b.to + ", about "
                    + (total > 0 ? b.to / total * 100 : 0f).ToString("0")
                    + "% of this stage's picks");
            if (keptAdded.Count > 0)
                CompatShieldPatcher.Log.LogInfo(
                    "Sacrifice: kept (first seen this stage): " + string.Join(", ", keptAdded));
            if (blockedAdded.Count > 0)
                CompatShieldPatcher.Log.LogInfo(
                    "Sacrifice: still blocked (first seen this stage; add a name "
                    + "to KeepInteractables to keep it): " + string.Join(", ", blockedAdded));
        }
    }

    // The reward side of Sacrifice: SacrificeArtifactManager.OnServerCharacterDeath
    // decides on an item drop per kill with a Util.CheckRoll. The chance passed
    // to that one roll is multiplied by the configured factor.
    public static class SacrificeDropTweak {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic |
                                 BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Read by Scale each time the patched method runs, not baked into the IL.
        /// </summary>
        static float multiplier = 1f;
        /// <summary>
        /// Written by Transpiler and read by Apply right after Patch, which runs the transpiler
        /// during the call.
        /// </summary>
        static bool matched;
        /// <summary>
        /// Makes Scale log only its first scaled roll.
        /// </summary>
        static bool noted;

        public static void Apply(Harmony h, Assembly ror2, float mult) {
            try {
                var dr = ror2?.GetType("RoR2.DamageReport");
                var mi = dr == null ? null
                    : ror2.GetType("RoR2.Artifacts.SacrificeArtifactManager")
                        ?.GetMethod("OnServerCharacterDeath", Any, null,
                            new[] { dr }, null);
                if (mi == null) {
                    CompatShieldPatcher.Log.LogWarning(
                        "Sacrifice drop chance: SacrificeArtifactManager.OnServerCharacterDeath "
                        + "not found, not applied");
                    return;
                }
                // matched is reset so the check after Patch reflects only this patching.
                multiplier = mult;
                matched = false;
                h.Patch(mi, transpiler: new HarmonyMethod(typeof(SacrificeDropTweak)
                    .GetMethod("Transpiler", BindingFlags.Static | BindingFlags.NonPublic)));
                if (matched)
                    CompatShieldPatcher.Log.LogInfo(
                        "Sacrifice: item drop chance per kill now x" + mult
                        + " (after RiskyMod/ShareSuite)");
                else
                    CompatShieldPatcher.Log.LogWarning(
                        "Sacrifice drop chance: unexpected IL (maybe a game update), left unchanged");
            } catch (Exception e) {
                CompatShieldPatcher.Log.LogError(
                    "Sacrifice drop chance tweak failed to apply: " + e);
            }
        }

        // bool RoR2.Util.CheckRoll(float, float, CharacterMaster), matched by
        // its signature.
        static bool IsRoll(CodeInstruction ci) {
            if (ci.opcode != OpCodes.Call && ci.opcode != OpCodes.Callvirt)
                return false;
            if (!(ci.operand is MethodInfo m) || m.Name != "CheckRoll"
                    || m.DeclaringType?.FullName != "RoR2.Util"
                    || m.ReturnType != typeof(bool)) return false;
            var p = m.GetParameters();
            // Parameter types are compared as well as the name, so another CheckRoll overload is
            // ignored.
            return p.Length == 3 && p[0].ParameterType == typeof(float)
                && p[1].ParameterType == typeof(float)
                && p[2].ParameterType.FullName == "RoR2.CharacterMaster";
        }

        // The roll's last two arguments are stashed in locals, the chance
        // beneath them is scaled, and both are pushed back before the
        // original call.
        static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions, ILGenerator generator) {
            // Harmony reruns transpilers whenever the method is patched again; a run that fails
            // after an earlier match logs the warning once for that run.
            var code = instructions.ToList();
            var rolls = Enumerable.Range(0, code.Count).Where(i => IsRoll(code[i])).ToList();
            // Exactly one CheckRoll call is required; with none or several, the IL is returned
            // unchanged.
            bool ok = rolls.Count == 1;
            if (!ok && matched) {
                try { CompatShieldPatcher.Log.LogWarning(
                    "Sacrifice drop chance: another mod changed "
                    + "SacrificeArtifactManager.OnServerCharacterDeath, so the multiplier "
                    + "is no longer applied"); } catch { }
            }
            matched = ok;
            if (!ok) return code;
            int at = rolls[0];
            var roll = (MethodInfo)code[at].operand;
            var luckLocal = generator.DeclareLocal(typeof(float));
            var masterLocal = generator.DeclareLocal(roll.GetParameters()[2].ParameterType);
            // Reuses the original opcode, call or callvirt, for the moved call.
            var call = new CodeInstruction(code[at].opcode, roll);
            // The original instruction object is reused so any labels or blocks on it now point at
            // the first store, where all three arguments are already on the stack: chance, luck,
            // master. The stores pop master, then luck, Scale replaces chance, and the two loads
            // restore the order for the call.
            code[at].opcode = OpCodes.Stloc;
            code[at].operand = masterLocal;
            code.InsertRange(at + 1, new[] {
                new CodeInstruction(OpCodes.Stloc, luckLocal),
                new CodeInstruction(OpCodes.Call, typeof(SacrificeDropTweak).GetMethod("Scale")),
                new CodeInstruction(OpCodes.Ldloc, luckLocal),
                new CodeInstruction(OpCodes.Ldloc, masterLocal),
                call,
            });
            return code;
        }

        // Public: the patched method calls it.
        public static float Scale(float chance) {
            // Zero, negative and NaN chances pass through unchanged, since NaN > 0 is false.
            if (!(chance > 0f)) return chance;
            // No clamp: a chance of 5 with multiplier 2 gives 10, and results above 100 are passed
            // on as is.
            float scaled = chance * multiplier;
            if (!noted) {
                noted = true;
                try { CompatShieldPatcher.Log.LogInfo(
                    "Sacrifice: a kill rolled " + scaled.ToString("0.##")
                    + "% instead of " + chance.ToString("0.##") + "% (shown once)"); }
                catch { }
            }
            return scaled;
        }
    }
}
