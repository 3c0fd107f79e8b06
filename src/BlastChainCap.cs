using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace CompatShield
{
    /// <summary>
    /// Caps how many <c>RoR2.BlastAttack</c>s may run inside one another.
    ///
    /// Two things stop a chain: a fixed depth, and a time allowance shared by the chain.
    /// The depth alone cannot, because a storm of blasts that each open one more need not
    /// go deep, it can go wide.
    /// </summary>
    public static class BlastChainCap
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        static int depth;
        static int nestedRan, skippedDeep, skippedLate, chainLines;
        /// <summary>
        /// allowanceMs may go negative, down to -MaxOverdraft budgets. lastRefillMs starts at 0, so
        /// the first chain sees a long gap and a full allowance.
        /// </summary>
        static double chainStartMs, allowanceMs = DefaultBudgetMs, lastRefillMs;
        static string firstSkipped;
        static bool patched;
        static Harmony patcher;
        static Assembly game;
        static FieldInfo attackerField;

        /// <summary>Default for <see cref="MaxDepth"/>.</summary>
        internal const int DefaultMaxDepth = 4;

        /// <summary>
        /// How long, by default, nested blasts may keep running in one chain before the rest
        /// are stopped.
        /// </summary>
        internal const float DefaultBudgetMs = 100f;

        /// <summary>Most chain lines one session logs.</summary>
        const int MaxChainLines = 200;

        /// <summary>A quiet gap gets this share of its length back as allowance.</summary>
        const double RefillShare = 0.25;

        /// <summary>How far below empty, in budgets, the allowance may go before a blast one level deep is stopped.</summary>
        const double LevelOneOverdraft = 3;

        /// <summary>The lowest the allowance sinks after a chain, in budgets.</summary>
        const double MaxOverdraft = 4;

        internal static void Configure(int maxDepth, float budgetMs)
        {
            MaxDepth = Math.Max(1, maxDepth);
            BudgetMs = Math.Max(0, budgetMs);
            allowanceMs = BudgetMs; // the allowance starts full
        }

        /// <summary>The most blasts that may run inside one another.</summary>
        internal static int MaxDepth = DefaultMaxDepth;

        /// <summary>The time allowance nested blasts share; 0 turns the time limit off.</summary>
        internal static double BudgetMs = DefaultBudgetMs;

        /// <summary>Depth of blasts currently open; the next one may run only below <see cref="MaxDepth"/>.</summary>
        internal static int Depth { get { return depth; } }

        /// <summary>What "now" is, in milliseconds; tests inject one that moves like a real chain.</summary>
        internal static Func<double> NowMs =
            () => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;

        /// <summary>Who fired, for the log line when a blast is the one stopped; tests inject one so no real blast is needed.</summary>
        internal static Func<object, string> AttackerName = blast =>
        {
            var owner = attackerField?.GetValue(blast) as UnityEngine.Object;
            return owner != null ? owner.name : "no attacker";
        };

        public static void Apply(Harmony h, Assembly ror2)
        {
            try
            {
                patcher = h;
                game = ror2;

                var run = ror2.GetType("RoR2.Run");
                var onStart = run?.GetEvent("onRunStartGlobal", BindingFlags.Public | BindingFlags.Static);
                if (onStart == null)
                {
                    throw new MissingMemberException("RoR2.Run.onRunStartGlobal not found");
                }
                onStart.AddEventHandler(null, Delegate.CreateDelegate(
                    onStart.EventHandlerType, typeof(BlastChainCap).GetMethod("OnRunStart", BindingFlags.NonPublic | BindingFlags.Static)));
            }
            catch (Exception ex)
            {
                CompatShieldPatcher.Log.LogWarning("Blast chain cap: can't watch run starts, not applied: " + ex.Message);
            }
        }

        static void OnRunStart(object run)
        {
            // patched is set before patching, so a failure is not retried on later runs.
            if (patched) return; // one patch for the whole session, however many runs follow
            patched = true;
            try
            {
                PatchBlast(patcher, game.GetType("RoR2.BlastAttack"));
            }
            catch (Exception ex)
            {
                CompatShieldPatcher.Log.LogWarning("Blast chain cap: can't patch BlastAttack, not applied: " + ex.Message);
            }
        }

        internal static bool PatchBlast(Harmony h, Type blast)
        {
            // HandleHits(HitPoint[]) is where a blast deals its hits, so a declined call deals none.
            var hitPoint = blast?.GetNestedType("HitPoint", Any);
            var handle = hitPoint == null ? null
                : blast.GetMethod("HandleHits", Any, null, new[] { hitPoint.MakeArrayType() }, null);
            // Prefix reads the blast as __instance, so HandleHits must be an instance method.
            if (handle == null || handle.IsStatic || handle.ReturnType != typeof(void))
            {
                CompatShieldPatcher.Log.LogWarning("Blast chain cap: BlastAttack.HandleHits(HitPoint[]) not found (game updated?), not applied");
                return false;
            }
            attackerField = blast.GetField("attacker", Any);
            h.Patch(handle,
                prefix: M("Prefix"),
                finalizer: M("Finalizer")
            );
            CompatShieldPatcher.Log.LogInfo(
                $"Blast chain cap: a blast set off from inside other blasts stops firing once {MaxDepth} are running inside each other" +
                (BudgetMs > 0 ? $" or they have used up a shared {BudgetMs} ms allowance" : "") +
                ", so item combos can't hang the game");
            return true;
        }

        static HarmonyMethod M(string name)
        {
            return new HarmonyMethod(typeof(BlastChainCap).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static));
        }

        static bool Prefix(object __instance, out bool __state)
        {
            __state = false;
            // The outermost blast is never declined. Example: with budget 100 and allowance 20, a
            // gap of 200 ms since the last refill gives 20 + 50 = 70.
            if (depth == 0)
            {
                // A new chain starts, and the quiet gap since the last one refills part of the allowance.
                chainStartMs = NowMs();
                allowanceMs = Math.Min(BudgetMs, allowanceMs + (chainStartMs - lastRefillMs) * RefillShare);
                lastRefillMs = chainStartMs;
            }
            else
            {
                // depth counts open blasts including the outermost one, so with MaxDepth 4 at most
                // four are open at once.
                bool tooDeep = depth >= MaxDepth;
                // A blast one level deep may run into the overdraft; deeper ones stop at empty.
                bool tooLate = !tooDeep && BudgetMs > 0 && allowanceMs - (NowMs() - chainStartMs) <= (depth >= 2 ? 0 : -LevelOneOverdraft * BudgetMs);
                // With budget 100 and a full allowance, blasts two or more deep stop 100 ms into
                // the chain, and blasts one deep stop at 400 ms.
                if (tooDeep || tooLate)
                {
                    if (tooDeep) skippedDeep++; else skippedLate++;
                    // Only the first stopped blast's attacker is named for each chain.
                    firstSkipped ??= AttackerName(__instance);
                    // The skipped HandleHits deals no hits and __state stays false, so depth is
                    // untouched.
                    return false;
                }
                nestedRan++;
            }
            depth++;
            __state = true;
            return true;
        }

        static void Finalizer(bool __state)
        {
            // Only blasts the prefix counted lower depth. The chain ends when the outermost one
            // finishes.
            if (!__state || --depth > 0) return;
            depth = 0;
            int skipped = skippedDeep + skippedLate;
            // A chain with no nested blasts charges nothing and leaves lastRefillMs alone, so its
            // time also counts toward the next refill.
            if (nestedRan + skipped > 0)
            {
                double now = NowMs();
                // Example: with budget 100 and allowance 100, a 350 ms chain leaves -250 (the
                // floor is -400). After 1000 quiet ms the refill brings it to 0, so blasts two
                // deep stop at once and blasts one deep run for about 300 ms.
                double spent = now - chainStartMs;
                // What the chain spent comes off the allowance, down to a floor.
                allowanceMs = Math.Max(-MaxOverdraft * BudgetMs, allowanceMs - spent);
                // The refill counts from the chain's end, so the chain's own run time is not
                // refunded.
                lastRefillMs = now;
                if (skipped > 0 && chainLines++ < MaxChainLines)
                {
                    CompatShieldPatcher.Log.LogInfo(
                        $"Blast chain: stopped {skipped} nested {(skipped == 1 ? "blast" : "blasts")} ({skippedDeep} too deep, {skippedLate} too late); " +
                        $"{nestedRan} ran, the chain took {spent:0} ms, and the first one stopped came from {firstSkipped}");
                }
            }
            // Per-chain counts reset whether or not a line was logged.
            skippedDeep = skippedLate = nestedRan = 0;
            firstSkipped = null;
        }

        /// <summary>Test seam only; the real flow never rewinds.</summary>
        internal static void ResetForTest()
        {
            depth = nestedRan = skippedDeep = skippedLate = chainLines = 0;
            chainStartMs = lastRefillMs = 0;
            allowanceMs = DefaultBudgetMs;
            firstSkipped = null;
            patched = false;
            MaxDepth = DefaultMaxDepth;
            BudgetMs = DefaultBudgetMs;
        }
    }
}
