/*
 * Scales how likely printers, scrappers and Drone Combiners are to be picked, by hooking the
 * game's static calcCardWeight event through reflection. Apply looks up that event and
 * DirectorCard.GetSpawnCard, stores the three multipliers and subscribes OnCalc. For each card
 * being weighed, OnCalc resolves its spawn card, gets a factor from FactorFor using the spawn
 * card's name, caches it per spawn card object and multiplies the weight by it. If either lookup
 * fails, nothing is subscribed and all weights stay as the game computes them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CompatShield
{
    public static class InteractableWeightTweak
    {
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        private static float printer = 1f;
        private static float scrapper = 1f;
        private static float combiner = 1f;
        /// <summary>
        /// Internal so other classes can set it. FactorFor divides the combiner multiplier by it,
        /// so it is read when a combiner card is first weighed, and that result then stays cached
        /// in factor.
        /// </summary>
        internal static float combinerCategoryFactor = 1f;
        private static MethodInfo getSpawnCard;
        /// <summary>
        /// Keyed by the spawn card object, not its name, so FactorFor runs once per distinct spawn
        /// card and the stored factor is reused for every later weighing.
        /// </summary>
        private static readonly Dictionary<object, float> factor = new Dictionary<object, float>();
        /// <summary>
        /// Holds names already logged, so each scaled card type is reported once even when several
        /// spawn card objects share a name.
        /// </summary>
        private static readonly HashSet<string> seen = new HashSet<string>();
        private static bool errorLogged;

        public static void Apply(Assembly ror2, float printerMult, float scrapperMult, float combinerMult)
        {
            try
            {
                var selection = ror2?.GetType("RoR2.DirectorCardCategorySelection");
                var calc = selection?.GetEvent("calcCardWeight", Any);
                getSpawnCard = ror2?.GetType("RoR2.DirectorCard")?.GetMethod("GetSpawnCard", Any, null, Type.EmptyTypes, null);

                if (calc == null || getSpawnCard == null)
                {
                    CompatShieldPatcher.Log.LogWarning("Printer/scrapper spawns: expected game members not found, not applied");
                    return;
                }

                // A negative multiplier falls back to 1, but zero is kept, which drops that card
                // type's weight to 0.
                printer = printerMult >= 0f ? printerMult : 1f;
                scrapper = scrapperMult >= 0f ? scrapperMult : 1f;
                combiner = combinerMult >= 0f ? combinerMult : 1f;
                // OnCalc's (object, ref float) signature has to match the event's delegate type or
                // CreateDelegate throws into the catch below. The null target in AddEventHandler
                // subscribes to a static event.
                var handler = Delegate.CreateDelegate(calc.EventHandlerType,
                    typeof(InteractableWeightTweak).GetMethod("OnCalc", BindingFlags.Static | BindingFlags.NonPublic));
                calc.AddEventHandler(null, handler);
                CompatShieldPatcher.Log.LogInfo($"Spawns: printers {printer}x, scrappers {scrapper}x, Drone Combiners {combiner}x as likely per stage pick");
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogError("Printer/scrapper spawn tweak failed to apply: " + e);
            }
        }

        // the weight factor for a card by its spawn card's name: a per-card-type factor here
        internal static float FactorFor(string cardName)
        {
            if (string.IsNullOrEmpty(cardName))
            {
                return 1f;
            }

            if (DroneTweak.IsCombiner(cardName))
            {
                // Example: combiner 2 with combinerCategoryFactor 4 gives 0.5. A category factor
                // of 0 or less leaves combiner unchanged, so there is never a division by zero.
                return combinerCategoryFactor > 0f ? combiner / combinerCategoryFactor : combiner;
            }

            // Order matters here: combiner names are tested first, and a name containing both
            // Duplicator and Scrapper gets the printer factor.
            if (cardName.IndexOf("Duplicator", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return printer;
            }

            if (cardName.IndexOf("Scrapper", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return scrapper;
            }

            return 1f;
        }

        private static void OnCalc(object card, ref float weight)
        {
            try
            {
                var sc = getSpawnCard.Invoke(card, null);
                if (sc == null)
                {
                    return;
                }

                float f;
                if (!factor.TryGetValue(sc, out f))
                {
                    var name = CardName(sc);
                    f = FactorFor(name);
                    factor[sc] = f;
                    // Only factors other than 1 are logged, so unscaled cards stay quiet.
                    if (f != 1f && seen.Add(name))
                    {
                        CompatShieldPatcher.Log.LogInfo($"Spawns: {name} weight x{f}");
                    }
                }
                // If any exception is thrown above, this line is skipped and the card keeps its
                // unscaled weight.
                weight *= f;
            }
            catch (Exception e)
            {
                if (!errorLogged)
                {
                    errorLogged = true;
                    CompatShieldPatcher.Log.LogError("Printer/scrapper spawns: couldn't scale a card (logged once): " + e);
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string CardName(object sc)
        {
            // A spawn card that is not a UnityEngine.Object yields a null name, which FactorFor
            // maps to 1.
            return (sc as UnityEngine.Object)?.name;
        }
    }
}
