using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CompatShield
{
    /// <summary>
    /// Stops a stat update that fails every tick from throwing every tick: a failing body is held back,
    /// longer after each failure in a row, and retried from the physics tick.
    /// </summary>
    public static class StatsRetryGuard
    {
        // The game's patched members are not all public.
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic
            | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// Members of the body reported as ok, null or unknown in a failure line.
        /// </summary>
        static readonly string[] Parts = { "inventory", "master", "healthComponent", "skillLocator",
            "equipmentSlot", "characterMotor", "inputBank", "modelLocator", "teamComponent" };

        /// <summary>
        /// Each is read on skillLocator as "&lt;name&gt;BonusStockSkill".
        /// </summary>
        static readonly string[] StockSkills = { "primary", "secondary", "utility", "special" };

        /// <summary>
        /// One entry per body that has failed since its last success. A success removes the entry,
        /// and Tick removes it once the body is destroyed.
        /// </summary>
        static readonly Dictionary<object, Entry> failing = new Dictionary<object, Entry>();
        /// <summary>
        /// Reused by Tick, which cannot change failing while enumerating it.
        /// </summary>
        static readonly List<object> due = new List<object>();

        // The distinct failures written out, so a reader can count how many kinds there are and where
        // they are thrown from, without a log long enough to read by hand. Each set only grows to its
        // cap.
        static readonly HashSet<string> kinds = new HashSet<string>();
        static readonly HashSet<string> sites = new HashSet<string>();

        internal const int MaxKinds = 30;
        internal const int MaxSites = 30;
        internal const int MaxListed = 60;

        // The running count goes out at every power of ten.
        static int nextMilestone = 10;

        // Waits longer than consecutive ticks but stays short enough for a body that should recover to
        // recover in well under a second.
        internal const double FirstWaitSeconds = 0.25;
        internal const double LongestWaitSeconds = 8.0;

        // Frames of the exception's own StackTrace kept for a log line.
        const int StackFrames = 6;

        // Catalog ids mean nothing in a log line, so they are looked up by name.
        internal static Func<object, string> ItemName = delegate (object i)
        {
            return CatalogName(itemDefLookup, i);
        };
        internal static Func<object, string> BuffName = delegate (object b)
        {
            return CatalogName(buffDefLookup, b);
        };

        // Seconds from a monotonic clock.
        internal static Func<double> Clock = delegate ()
        {
            // Stopwatch timestamps do not jump with wall-clock changes, so a wait cannot be cut
            // short or stretched by them.
            return (double)Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
        };

        /// <summary>
        /// failures counts failures in a row. waiting is true while statsDirty is held false. dueAt
        /// is a Clock reading.
        /// </summary>
        sealed class Entry
        {
            public int failures;
            public bool waiting;
            public double dueAt;
        }

        internal static int Total
        {
            get { return total; }
        }
        internal static int Early
        {
            get { return early; }
        }
        internal static int Failing
        {
            get { return failing.Count; }
        }

        static int total;
        static int early;
        static bool patched;
        static bool complained;
        static Harmony patcher;
        static Assembly game;
        static FieldInfo dirtyField;
        static MethodInfo itemDefLookup;
        static MethodInfo buffDefLookup;

        // A destroyed Unity object's == null is true but it is still a non-null reference, so tests
        // replace this with a check of their own.
        internal static Func<object, bool> Alive = delegate (object o)
        {
            UnityEngine.Object unity = o as UnityEngine.Object;
            return (object)unity != null ? unity != null : o != null;
        };

        internal static Func<object, string> NameOf = delegate (object o)
        {
            // Called only from Name after an Alive check, since ?. does not treat a destroyed
            // Unity object as null.
            return (o as UnityEngine.Object)?.name ?? o?.ToString();
        };

        public static void Apply(Harmony h, Assembly ror2)
        {
            try
            {
                patcher = h;
                game = ror2;
                EventInfo onRunStart = ror2.GetType("RoR2.Run")?.GetEvent("onRunStartGlobal", BindingFlags.Public | BindingFlags.Static);
                if (onRunStart == null)
                {
                    throw new MissingMemberException("RoR2.Run.onRunStartGlobal not found");
                }
                onRunStart.AddEventHandler(null,
                    Delegate.CreateDelegate(onRunStart.EventHandlerType, typeof(StatsRetryGuard).GetMethod("OnRunStart", BindingFlags.NonPublic | BindingFlags.Static)));
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogWarning("Stats guard: cannot watch run starts, not applied: " + e.Message);
            }
        }

        static void OnRunStart(object run)
        {
            if (patched)
            {
                return;
            }
            // Set first so a failed attempt is not retried on every run.
            patched = true;
            try
            {
                // Either lookup may stay null, and names then fall back to the raw id.
                itemDefLookup = game.GetType("RoR2.ItemCatalog")
                    ?.GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(m => m.Name == "GetItemDef" && m.GetParameters().Length == 1);
                buffDefLookup = game.GetType("RoR2.BuffCatalog")
                    ?.GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(m => m.Name == "GetBuffDef" && m.GetParameters().Length == 1);
                PatchGuard(patcher, game.GetType("RoR2.CharacterBody"),
                    game.GetType("RoR2.RoR2Application")?.GetEvent("onFixedUpdate", BindingFlags.Public | BindingFlags.Static));
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogWarning("Stats guard: cannot patch CharacterBody, not applied: " + e.Message);
            }
        }

        /// <summary>
        /// Installs the guard. Returns false and installs nothing unless RecalculateStats, statsDirty and
        /// the tick event have the expected shape.
        /// </summary>
        internal static bool PatchGuard(Harmony h, Type body, EventInfo tick)
        {
            MethodInfo recalc = body?.GetMethod("RecalculateStats", Any, null, Type.EmptyTypes, null);
            FieldInfo dirty = body?.GetField("statsDirty", Any);
            if (recalc == null || recalc.IsStatic || recalc.ReturnType != typeof(void)
                || dirty == null || dirty.IsStatic || dirty.FieldType != typeof(bool))
            {
                CompatShieldPatcher.Log.LogWarning("Stats guard: CharacterBody.RecalculateStats or statsDirty is not the expected shape (game updated?), not applied");
                return false;
            }
            // Tick is added as a plain Action, so any other handler type is refused.
            if (tick == null || tick.EventHandlerType != typeof(Action))
            {
                // Holding a body back is pointless if nothing ever lets it retry.
                CompatShieldPatcher.Log.LogWarning("Stats guard: RoR2Application.onFixedUpdate not found (game updated?), so a waiting body would never retry, not applied");
                return false;
            }
            // Set before subscribing and patching, since both Tick and Finalizer read it.
            dirtyField = dirty;
            tick.AddEventHandler(null, (Action)Tick);
            // A finalizer runs whether or not RecalculateStats threw. It returns void, so Harmony
            // lets the exception carry on. What changes is how often the update runs.
            h.Patch(recalc, finalizer: new HarmonyMethod(typeof(StatsRetryGuard), "Finalizer"));
            CompatShieldPatcher.Log.LogInfo(string.Format(
                "Stats guard: a character whose stat update keeps failing now waits {0} to {1} seconds between tries instead of repeating it every physics tick",
                FirstWaitSeconds, LongestWaitSeconds));
            return true;
        }

        static void Finalizer(object __instance, Exception __exception)
        {
            if (__exception == null)
            {
                // Skips a dictionary lookup on every successful update while nothing is failing.
                // Removing the entry restarts the count, so the next failure counts as the first
                // again.
                if (failing.Count != 0)
                {
                    failing.Remove(__instance);
                }
                return;
            }
            // Counts every failure, the first included.
            total++;
            // Kept apart from Note so either can fail without stopping the other, and neither
            // throws out of the finalizer.
            try
            {
                Throttle(__instance);
            }
            catch (Exception e)
            {
                Complain("could not hold back a failing body", e);
            }
            try
            {
                Note(__exception, __instance);
            }
            catch (Exception e)
            {
                Complain("could not describe a failed stat update", e);
            }
        }

        static void Throttle(object body)
        {
            Entry entry;
            if (!failing.TryGetValue(body, out entry))
            {
                failing[body] = entry = new Entry();
            }
            entry.failures++;
            if (entry.failures < 2 || (!entry.waiting && !(bool)dirtyField.GetValue(body)))
            {
                // The first failure, and a failure that left the stats clean, never wait.
                return;
            }
            double now = Clock();
            if (entry.waiting && now < entry.dueAt)
            {
                // Something else marked the stats dirty during the wait.
                early++;
            }
            // Clearing statsDirty is what holds the body back. Tick sets it again once dueAt
            // passes.
            dirtyField.SetValue(body, false);
            entry.waiting = true;
            // The wait restarts from now, so a retry that fails again, early or not, waits longer.
            entry.dueAt = now + WaitFor(entry.failures);
        }

        /// <summary>Doubles from the second failure in a row, longest at the cap.</summary>
        internal static double WaitFor(int failures)
        {
            // Callers pass 2 or more. A count of 2 waits 0.25 s, 3 waits 0.5, 4 waits 1, 5 waits
            // 2, 6 waits 4, and 7 onward waits 8. The inner cap keeps the shift small however long
            // the run.
            return Math.Min(FirstWaitSeconds * (1L << Math.Min(failures - 2, 16)), LongestWaitSeconds);
        }

        static void Tick()
        {
            // This runs every physics tick, so the common case of no failing bodies returns at
            // once.
            if (failing.Count == 0)
            {
                return;
            }
            try
            {
                double now = Clock();
                due.Clear();
                foreach (KeyValuePair<object, Entry> pair in failing)
                {
                    // Destroyed bodies are collected too, so their entries do not pile up.
                    if (!Alive(pair.Key) || (pair.Value.waiting && now >= pair.Value.dueAt))
                    {
                        due.Add(pair.Key);
                    }
                }
                foreach (object body in due)
                {
                    // Tells apart the two reasons a body was collected.
                    if (!Alive(body))
                    {
                        failing.Remove(body);
                        continue;
                    }
                    // The entry stays so the failure count carries on. Only a success removes it.
                    failing[body].waiting = false;
                    dirtyField.SetValue(body, true);
                }
                due.Clear();
            }
            catch (Exception e)
            {
                Complain("could not run the retry tick", e);
            }
        }

        /// <summary>
        /// Writes out a failure this fix has not written before: each new kind and each new throw site
        /// up to their caps, and the running count at every power of ten.
        /// </summary>
        static void Note(Exception ex, object body)
        {
            // Checked before the caps, so the count still goes out at 10, 100, 1000 and so on
            // after the last kind is logged.
            if (total >= nextMilestone)
            {
                nextMilestone *= 10;
                CompatShieldPatcher.Log.LogWarning(string.Format(
                    "Stats guard: {0} failed stat updates so far, {1} bodies failing now, {2} of the failures came early because something marked the stats dirty during the wait",
                    total, failing.Count, early));
            }
            // Once both sets are full nothing new can be logged, so the stack trace is not even
            // parsed.
            if (kinds.Count >= MaxKinds && sites.Count >= MaxSites)
            {
                return;
            }
            // Up to the first six non-empty lines. A null StackTrace gives none.
            string[] thrownAt = (ex.StackTrace ?? "").Split('\n')
                .Select(l => l.Trim()).Where(l => l.Length > 0).Take(StackFrames).ToArray();
            string name = Name(body);
            string kind = ex.GetType().Name;
            string site = kind + "|" + (thrownAt.Length != 0 ? thrownAt[0] : "no stack trace");
            // The count check comes first, so a full set is never added to. A kind is the body's
            // name plus the site, so one site failing on two differently named bodies counts
            // twice.
            bool newSite = sites.Count < MaxSites && sites.Add(site);
            bool newKind = kinds.Count < MaxKinds && kinds.Add(name + "|" + site);
            if (!newSite && !newKind)
            {
                return;
            }
            object skills = Safe(() => Read(body, "skillLocator"));
            // The entry is missing only if Throttle threw before adding it, and then 1 is shown.
            int inARow = failing.TryGetValue(body, out Entry entry) ? entry.failures : 1;
            CompatShieldPatcher.Log.LogWarning("Stats guard: a stat update failed on " + name
                + " (" + kind + ": " + ex.Message + "). "
                + string.Format("Failure {0} in a row for this body, {1} this session. ", inARow, total)
                + "Parts: " + string.Join(", ", Parts.Select(p => p + " " + Has(body, p)).ToArray())
                + ". Stock skills: " + string.Join(", ", StockSkills.Select(p => p + " " + Has(skills, p + "BonusStockSkill")).ToArray())
                + ". Level " + Num(body, "level") + ", player controlled " + Text(body, "isPlayerControlled")
                + ". Items: " + Listing(() => Items(body)) + ". Buffs: " + Listing(() => Buffs(body))
                + ". " + (newKind && kinds.Count == MaxKinds ? string.Format("That is {0} kinds, so from here only a new throw site gets a line; the count carries on. ", MaxKinds) : "")
                + (newSite && sites.Count == MaxSites ? string.Format("That is {0} throw sites, the last new one logged. ", MaxSites) : "")
                + "Thrown at: " + (thrownAt.Length != 0 ? string.Join(" | ", thrownAt) : "no stack trace"));
        }

        // Reads them without writing anything, and caps how much of a list one line can carry, because
        // a line written every few seconds must not grow with the run.
        static string Items(object body)
        {
            // A missing or destroyed inventory reads as null and so prints "unknown".
            if (!(Read(Read(body, "inventory"), "itemAcquisitionOrder") is IEnumerable order))
            {
                return "unknown";
            }
            return Named(order.Cast<object>(), ItemName);
        }

        static string Buffs(object body)
        {
            // Only the first activeBuffsListCount slots are buffs.
            if (!(Read(body, "activeBuffsList") is Array list) || !(Read(body, "activeBuffsListCount") is int count))
            {
                return "unknown";
            }
            // The minimum guards against a count larger than the array.
            return Named(list.Cast<object>().Take(Math.Min(count, list.Length)), BuffName);
        }

        static string Named(IEnumerable<object> entries, Func<object, string> name)
        {
            // Materialized once, so the count and the names come from the same snapshot.
            List<object> all = entries.ToList();
            if (all.Count == 0)
            {
                return "none";
            }
            // For example, 75 entries print 60 names, then " and 15 more".
            return string.Join(", ", all.Take(MaxListed).Select(name).ToArray())
                + (all.Count > MaxListed ? string.Format(" and {0} more", all.Count - MaxListed) : "");
        }

        // Names a catalog id by its def, or falls back to the id itself.
        static string CatalogName(MethodInfo lookup, object index)
        {
            // A result that is not a Unity object falls back to the id's own text.
            return lookup == null
                ? index.ToString()
                : (lookup.Invoke(null, new object[] { index }) as UnityEngine.Object)?.name ?? index.ToString();
        }

        static string Listing(Func<string> read)
        {
            try { return read(); } catch { return "unreadable"; }
        }

        static object Safe(Func<object> read)
        {
            try { return read(); } catch { return null; }
        }

        static string Name(object o)
        {
            return o == null ? "none" : Alive(o) ? NameOf(o) : "destroyed";
        }

        /// <summary>
        /// A field wins over a property of the same name. A dead owner gives null, so chained reads
        /// stop there instead of throwing.
        /// </summary>
        static object Read(object owner, string member)
        {
            if (!Alive(owner))
            {
                return null;
            }
            Type type = owner.GetType();
            FieldInfo field = type.GetField(member, Any);
            return field != null
                ? field.GetValue(owner)
                : type.GetProperty(member, Any)?.GetValue(owner, null);
        }

        /// <summary>
        /// "unknown" means the owner itself is gone. "null" means the member is null or destroyed.
        /// </summary>
        static string Has(object owner, string member)
        {
            if (!Alive(owner))
            {
                return "unknown";
            }
            try
            {
                return Alive(Read(owner, member)) ? "ok" : "null";
            }
            catch
            {
                return "unreadable";
            }
        }

        static string Num(object owner, string member)
        {
            try
            {
                // Only a float is printed, with at most one decimal: 12.5 prints as 12.5 and 12 as
                // 12.
                return Read(owner, member) is float value ? value.ToString("0.#") : "unknown";
            }
            catch
            {
                return "unknown";
            }
        }

        static string Text(object owner, string member)
        {
            try { return Read(owner, member)?.ToString() ?? "unknown"; } catch { return "unknown"; }
        }

        // Logged once only.
        static void Complain(string what, Exception e)
        {
            if (complained)
            {
                return;
            }
            complained = true;
            try
            {
                // Concatenating e writes its full ToString, stack trace included.
                CompatShieldPatcher.Log.LogWarning("Stats guard: " + what + " (logged once): " + e);
            }
            catch
            {
                // The log sink itself failing must never reach the game thread either.
            }
        }

        /// <summary>Forgets every body and count, for tests.</summary>
        internal static void ResetForTest()
        {
            // The Tick handler and the Harmony patch stay installed.
            total = early = 0;
            nextMilestone = 10;
            failing.Clear();
            due.Clear();
            kinds.Clear();
            sites.Clear();
            patched = complained = false;
        }
    }
}
