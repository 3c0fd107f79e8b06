using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CompatShield
{
    /// <summary>The shared cap on how deep hits may nest inside hits.</summary>
    public static class DamageChainGuard
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// How many hits a hit may run inside before it waits for the outer hit to finish.
        /// </summary>
        public const int MaxDepth = 3;

        /// <summary>The most hits that may wait at once by default.</summary>
        internal const int DefaultQueueLimit = 256;

        /// <summary>How much real time one physics tick spends replaying waiting hits.</summary>
        internal const float DefaultDrainMs = 4f;

        /// <summary>
        /// Most hits one backlog may get to wait; once this is taken the rest is dropped the
        /// same way as at the limit itself.
        /// </summary>
        internal const int MaxBacklogHits = 1024;

        /// <summary>Most backlog lines one session logs.</summary>
        const int MaxBacklogLines = 200;

        /// <summary>
        /// head is the index of the next waiting hit in queued. Entries before it are already
        /// taken, so the waiting count is always queued.Count - head.
        /// </summary>
        static int depth, deferredTotal, dropped, replayFailures, head;
        static int carriedTicks, peakWaiting, droppedThisBacklog, acceptedThisBacklog, backlogLines;

        /// <summary>Time spent replaying; each physics tick takes one budget off it.</summary>
        static double spentMs;

        static bool draining;
        /// <summary>
        /// Each entry is { HealthComponent instance, DamageInfo }, replayed in the order queued.
        /// </summary>
        static readonly List<object[]> queued = new List<object[]>();

        /// <summary>Runs a queued hit again.</summary>
        internal static Action<object, object> Replay;

        /// <summary>The most waiting hits at any one moment; past <see cref="QueueLimit"/> further hits are dropped.</summary>
        internal static int QueueLimit = DefaultQueueLimit;

        /// <summary>Real time a tick may spend replaying waiting hits. 0 is no limit.</summary>
        internal static double DrainBudgetMs = DefaultDrainMs;

        /// <summary>Whether a queued hit's target was destroyed while it waited; tests inject their own.</summary>
        internal static Func<object, bool> IsGone =
            o => o is UnityEngine.Object u && u == null;

        /// <summary>What "now" is, in milliseconds. Stopwatch so <see cref="DrainBudgetMs"/> means real time.</summary>
        internal static Func<double> NowMs =
            () => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;

        internal static int Depth { get { return depth; } }
        internal static int Deferred { get { return deferredTotal; } }
        internal static int QueuedCount { get { return queued.Count - head; } }

        internal static void Configure(int queueLimit, float drainMs)
        {
            // A limit of 0 would drop every deferred hit, so at least one may wait. A negative
            // drain time counts as 0, meaning no limit.
            QueueLimit = Math.Max(1, queueLimit);
            DrainBudgetMs = Math.Max(0f, drainMs);
        }

        public static void Apply(Harmony h, Assembly ror2)
        {
            try
            {
                var health = ror2.GetType("RoR2.HealthComponent");
                var info = ror2.GetType("RoR2.DamageInfo");
                var takeDamage = info == null ? null : health?.GetMethod("TakeDamage", Any, null, new[] { info }, null);
                var process = info == null ? null : health?.GetMethod("TakeDamageProcess", Any, null, new[] { info }, null);
                // Replay invokes TakeDamageProcess on a HealthComponent instance, so both methods
                // must be instance methods.
                if (takeDamage == null || process == null || takeDamage.IsStatic || process.IsStatic)
                {
                    CompatShieldPatcher.Log.LogWarning("Damage chain guard: HealthComponent.TakeDamage / TakeDamageProcess(DamageInfo) not found (game updated?), not applied");
                    return;
                }
                // A replay goes through TakeDamageProcess, not TakeDamage itself, so it doesn't
                // run the guard's prefix again.
                Replay = (self, dmg) => process.Invoke(self, new[] { dmg });

                // __state tells the finalizer whether the prefix counted this hit.
                h.Patch(takeDamage, prefix: M("Prefix"), finalizer: M("Finalizer"));

                var onHit = info == null
                    ? null
                    : ror2.GetType("RoR2.GlobalEventManager")?.GetMethod("OnHitEnemy", Any,
                        null, new[] { info, typeof(GameObject) }, null);
                if (onHit != null)
                {
                    // OnHitEnemy counts as a level of its own, so hits from its effects start one
                    // level deeper. It is never declined, and the shared finalizer takes the level
                    // back off.
                    h.Patch(onHit, prefix: M("CountPrefix"), finalizer: M("Finalizer"));
                }

                // Each physics tick gives the drain a fresh time budget and runs what still waits.
                var fixedUpdate = ror2.GetType("RoR2.RoR2Application")
                    ?.GetEvent("onFixedUpdate", BindingFlags.Public | BindingFlags.Static);
                if (fixedUpdate != null)
                {
                    fixedUpdate.AddEventHandler(null, new Action(TickDrain));
                }
                else
                {
                    // Without the hook nothing would take the spent time back, so the time limit is off.
                    DrainBudgetMs = 0;
                    CompatShieldPatcher.Log.LogWarning("Damage chain: RoR2Application.onFixedUpdate not found (game updated?), so the per-tick time limit is off");
                }

                CompatShieldPatcher.Log.LogInfo(
                    $"Damage chain: hits nested more than {MaxDepth} deep (on-hit and on-death effects damaging from inside the hit they react to) " +
                    $"now run one at a time after the outer hit, so a kill chain can't overflow the stack; at most {QueueLimit} wait at once, " +
                    (DrainBudgetMs > 0 ? $"{DrainBudgetMs} ms of them per physics tick" : "with no time limit"));
            }
            catch (Exception ex)
            {
                CompatShieldPatcher.Log.LogError("Damage chain guard failed to apply: " + ex);
            }
        }

        static HarmonyMethod M(string name)
        {
            return new HarmonyMethod(typeof(DamageChainGuard).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));
        }

        static bool Prefix(object __instance, object damageInfo, out bool __state)
        {
            // With MaxDepth 3, hits at depths 0, 1 and 2 run and the fourth nested one waits. A
            // declined hit leaves __state false, so the finalizer does not touch depth.
            if (depth >= MaxDepth)
            {
                __state = false;
                // There are two limits: how many hits wait right now, and how many this backlog
                // has taken in total. The second resets only once the queue is fully drained.
                if (queued.Count - head < QueueLimit && acceptedThisBacklog < MaxBacklogHits)
                {
                    acceptedThisBacklog++;
                    queued.Add(new object[] { __instance, damageInfo });
                    if (queued.Count - head > peakWaiting) peakWaiting = queued.Count - head;
                    // deferredTotal and dropped are never reset outside tests, so each of these
                    // lines is logged once per session.
                    if (deferredTotal++ == 0)
                        CompatShieldPatcher.Log.LogInfo($"Damage chain: a hit nested {MaxDepth + 1} deep was queued to run after the outer hit instead of deeper on the stack (shown once)");
                }
                else
                {
                    droppedThisBacklog++;
                    if (dropped++ == 0)
                        CompatShieldPatcher.Log.LogWarning($"Damage chain: too many hits waiting behind one hit (limits: {QueueLimit} at once, {MaxBacklogHits} per backlog); the rest of this chain is dropped (shown once)");
                }
                // Returning false skips TakeDamage's body, so the hit is either replayed later or
                // lost.
                return false;
            }
            depth++;
            __state = true;
            return true;
        }

        static void CountPrefix(out bool __state)
        {
            depth++; // OnHitEnemy's own depth
            __state = true;
        }

        /// <summary>Once per physics tick: takes one budget off the time spent and drains what still waits.</summary>
        static void TickDrain()
        {
            // Overspending carries over. With a 4 ms budget and 10 ms spent, the next tick leaves
            // 6 and skips draining, and the one after leaves 2 and drains for 2 ms.
            spentMs = Math.Max(0, spentMs - DrainBudgetMs);
            // Never starts a second drain inside a running one.
            if (draining || queued.Count == 0) return;
            depth = 0; // a tick starts outside every hit
            Drain();
        }

        static void Finalizer(bool __state)
        {
            if (!__state) return;
            depth--;
            // Once the outermost hit is done, what it queued runs right away.
            if (depth <= 0)
            {
                depth = 0;
                // A drain in progress already picks up anything queued meanwhile, since its loop
                // runs to the end of the list.
                if (!draining && queued.Count > 0) Drain();
            }
        }

        internal static void Drain()
        {
            bool budgeted = DrainBudgetMs > 0;
            // The budget is already spent this tick, so everything keeps waiting for a later tick.
            if (budgeted && spentMs >= DrainBudgetMs) return;

            double start = NowMs.Invoke();
            draining = true;
            try
            {
                while (head < queued.Count)
                {
                    // Checked before each hit, so one tick never runs far past its budget.
                    if (budgeted && spentMs + (NowMs.Invoke() - start) >= DrainBudgetMs) break;
                    // head moves before the replay, so a hit that throws or is skipped is never
                    // retried.
                    var q = queued[head++];
                    // A replayed hit counts as the first level of its own chain.
                    depth = 1;
                    try
                    {
                        // continue still runs the finally, so depth is reset either way.
                        if (IsGone(q[0]))
                        {
                            continue; // the target died while it waited
                        }
                        // Replay stays null when Apply didn't find the methods, and the hit is
                        // then discarded.
                        Replay?.Invoke(q[0], q[1]);
                    }
                    catch (Exception e)
                    {
                        // MethodInfo.Invoke wraps the game's exception in
                        // TargetInvocationException, so the inner one is logged. Only the first
                        // three failures per session are logged.
                        if (replayFailures++ < 3)
                        {
                            CompatShieldPatcher.Log.LogWarning(
                                "Damage chain: a queued hit threw (shown 3x): " +
                                ((e as System.Reflection.TargetInvocationException)?.InnerException ?? e));
                        }
                    }
                    finally
                    {
                        depth = 0;
                    }
                }
            }
            finally
            {
                // This runs in finally, so taken entries are always cut off and head returns to 0
                // even if the loop throws. Hits queued during the drain sit past head and stay.
                spentMs += NowMs.Invoke() - start;
                queued.RemoveRange(0, head);
                head = 0;
                draining = false;
            }

            NoteBacklog();
        }

        /// <summary>
        /// One line per backlog, once it is fully drained.
        /// </summary>
        static void NoteBacklog()
        {
            // Hits are still waiting, so the backlog carries into a later drain and keeps its
            // counts.
            if (queued.Count > 0)
            {
                carriedTicks++;
                return;
            }
            // A backlog cleared in one drain with nothing dropped logs nothing.
            if ((carriedTicks > 0 || droppedThisBacklog > 0) && backlogLines++ < MaxBacklogLines)
            {
                CompatShieldPatcher.Log.LogInfo(
                    $"Damage chain: a backlog of up to {peakWaiting} waiting hits was spread over {carriedTicks + 1} physics ticks " +
                    $"({droppedThisBacklog} dropped)");
            }
            // Resetting acceptedThisBacklog reopens the MaxBacklogHits allowance for the next
            // backlog.
            acceptedThisBacklog = droppedThisBacklog = peakWaiting = carriedTicks = 0;
        }

        /// <summary>Test seam only; the real flow never rewinds.</summary>
        internal static void ResetForTest()
        {
            backlogLines = acceptedThisBacklog = droppedThisBacklog = peakWaiting = carriedTicks =
                head = replayFailures = dropped = deferredTotal = depth = 0;
            spentMs = 0;
            draining = false;
            queued.Clear();
            QueueLimit = DefaultQueueLimit;
            DrainBudgetMs = DefaultDrainMs;
        }
    }
}
