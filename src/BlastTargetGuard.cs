/*
 * Catches any exception thrown out of RoR2's static BlastAttack.PerformDamageServer, logs it and
 * swallows it so the blast keeps dealing its other hits. Apply only subscribes to the run-start
 * event; the first run start then finds the method by reflection and installs a Harmony finalizer,
 * once per session. The finalizer counts every failure and passes the exception and the
 * damage-info argument to Note, which logs milestone counts and, for a new throw site or a new
 * victim, attacker and site combination under its cap, one detailed line read through the
 * reflection helpers. The counters and sets are static, shared by every blast for the whole
 * session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace CompatShield
{
    /// <summary>
    /// Keeps one target's error from ending the whole blast.
    ///
    /// An error thrown out of <c>PerformDamageServer</c> for one target is logged and
    /// swallowed, so the blast carries on with its other hits.
    /// </summary>
    public static class BlastTargetGuard
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// total counts every swallowed exception; nextMilestone is the count at which the next "so
        /// far" warning fires, growing tenfold each time (10, 100, 1000).
        /// </summary>
        static int total, nextMilestone = 10;
        /// <summary>
        /// Keys are victim|attacker|site; the set stops growing at MaxKinds.
        /// </summary>
        static readonly HashSet<string> kinds = new HashSet<string>();
        /// <summary>
        /// Keys are exception type|first stack frame; the set stops growing at MaxSites.
        /// </summary>
        static readonly HashSet<string> sites = new HashSet<string>();
        /// <summary>
        /// describeFailed limits a failure inside Note to one warning per session.
        /// </summary>
        static bool patched, describeFailed;
        static Harmony patcher;
        static Assembly game;
        /// <summary>
        /// Set by PatchGuard from the damage-info type; a field it can't find stays null and Note
        /// reads that value as null.
        /// </summary>
        static FieldInfo victimField, attackerField, inflictorField;
        static Type bodyType;

        /// <summary>How many distinct failing throws get a line at most; a run that keeps making new ones is what the milestone log is for.</summary>
        internal const int MaxKinds = 30;

        /// <summary>Separate cap on throwing sites, so a new site still gets a line once the kinds are used up.</summary>
        internal const int MaxSites = 30;

        /// <summary>Frames of the throw's stack per line.</summary>
        const int StackFrames = 6;

        /// <summary>Every failing hit this session, whichever kind it is; the milestone lines after the per-kind cap still carry an accurate count.</summary>
        internal static int Total { get { return total; } }

        /// <summary>Test seam only; the real flow never rewinds.</summary>
        internal static void ResetForTest()
        {
            // Leaves the reflected fields and the stored Harmony and assembly in place; clearing
            // patched lets the next run start patch again.
            total = 0;
            nextMilestone = 10;
            kinds.Clear();
            sites.Clear();
            patched = describeFailed = false;
        }

        /// <summary>
        /// Unity's overloaded equality treats a destroyed object as null, so it counts as dead
        /// although the reference is set; other objects are alive when non-null.
        /// </summary>
        internal static Func<object, bool> Alive =
            o => o is UnityEngine.Object u ? u != null : o != null;

        internal static Func<object, string> NameOf = o => (o as UnityEngine.Object)?.name ?? o?.ToString();

        internal static Func<object, object> BodyOf = attacker =>
        {
            // bodyType stays null until PatchGuard runs, so before that no body is found.
            if (!(attacker is UnityEngine.GameObject go) || !go || bodyType == null) return null;
            return go.GetComponent(bodyType);
        };

        public static void Apply(Harmony h, Assembly ror2)
        {
            try
            {
                // Kept for OnRunStart, which patches later with the same Harmony instance.
                patcher = h;
                game = ror2;
                var run = ror2.GetType("RoR2.Run");
                var onStart = run?.GetEvent("onRunStartGlobal", BindingFlags.Public | BindingFlags.Static);
                if (onStart == null)
                {
                    throw new MissingMemberException("RoR2.Run.onRunStartGlobal not found");
                }
                // The event is static, so the target is null; the private OnRunStart is bound to
                // whatever delegate type the event declares.
                onStart.AddEventHandler(null, Delegate.CreateDelegate(
                    onStart.EventHandlerType, typeof(BlastTargetGuard).GetMethod("OnRunStart", BindingFlags.NonPublic | BindingFlags.Static)));
            }
            catch (Exception ex)
            {
                CompatShieldPatcher.Log.LogWarning("Blast guard: can't watch run starts, not applied: " + ex.Message);
            }
        }

        static void OnRunStart(object run)
        {
            if (patched) return; // one patch for the whole session, however many runs follow
            // Set before trying, so a failed patch is not retried on later runs.
            patched = true;
            try
            {
                PatchGuard(patcher, game.GetType("RoR2.BlastAttack"));
            }
            catch (Exception ex)
            {
                CompatShieldPatcher.Log.LogWarning("Blast guard: can't patch BlastAttack, not applied: " + ex.Message);
            }
        }

        internal static bool PatchGuard(Harmony h, Type blast)
        {
            // The method is matched by its exact shape: static, void, one by-ref
            // BlastAttackDamageInfo; anything else leaves blasts unpatched.
            var info = blast?.GetNestedType("BlastAttackDamageInfo", Any);
            var perform = info == null ? null
                : blast.GetMethod("PerformDamageServer", Any, null, new[] { info.MakeByRefType() }, null);
            if (perform == null || !perform.IsStatic || perform.ReturnType != typeof(void))
            {
                CompatShieldPatcher.Log.LogWarning("Blast guard: BlastAttack.PerformDamageServer(in BlastAttackDamageInfo) not found (game updated?), not applied");
                return false;
            }
            victimField = info.GetField("hitHealthComponent", Any);
            attackerField = info.GetField("attacker", Any);
            inflictorField = info.GetField("inflictor", Any);
            bodyType = blast.Assembly.GetType("RoR2.CharacterBody");

            // A finalizer runs after the original whether or not it threw, and the exception it
            // returns replaces the thrown one.
            h.Patch(perform,
                finalizer: new HarmonyMethod(typeof(BlastTargetGuard).GetMethod("Finalizer", BindingFlags.NonPublic | BindingFlags.Static))
            );
            CompatShieldPatcher.Log.LogInfo("Blast guard: one target's error no longer ends a blast, so a failed target can't make it detonate again every tick");
            return true;
        }

        static Exception Finalizer(Exception __exception, object[] __args)
        {
            // Returning null here and at the end means nothing is rethrown, so the exception ends
            // at this one hit.
            if (__exception == null) return null;
            // Counted before Note so the milestone check includes this failure: the tenth failure
            // logs "10 failed hits caught so far".
            total++;
            try
            {
                Note(__exception, __args != null && __args.Length > 0 ? __args[0] : null);
            }
            catch (Exception e)
            {
                if (!describeFailed)
                {
                    describeFailed = true;
                    try { CompatShieldPatcher.Log.LogWarning("Blast guard: couldn't describe a failed hit (logged once): " + e); }
                    catch { } // the game must never see a guard's own logging throw
                }
            }
            return null;
        }

        static void Note(Exception ex, object info)
        {
            // With total 10 and nextMilestone 10 this logs and moves the mark to 100, so failures
            // 11 to 99 add no line here.
            if (total >= nextMilestone)
            {
                nextMilestone *= 10;
                CompatShieldPatcher.Log.LogWarning($"Blast guard: {total} failed hits caught so far");
            }
            // Once both sets are full no line could be new, so the reflection reads below are
            // skipped; the milestone check above still runs.
            if (kinds.Count >= MaxKinds && sites.Count >= MaxSites) return;

            object target = info == null ? null : victimField?.GetValue(info);
            object attacker = info == null ? null : attackerField?.GetValue(info);
            object inflictor = info == null ? null : inflictorField?.GetValue(info);
            // Keeps the first six non-blank trimmed lines of the trace.
            var stack = (ex.StackTrace ?? "").Split('\n')
                .Select(l => l.Trim()).Where(l => l.Length > 0).Take(StackFrames).ToArray();
            string victimName = Name(target), attackerName = Name(attacker);
            string type = ex.GetType().Name;
            // One throwing site can carry every victim a blast hits, so it gets its own cap.
            string site = type + "|" + (stack.Length > 0 ? stack[0] : "no stack trace");
            // The count check comes first, so a full set is never added to; the two checks are
            // separate, so a hit can be new as a site, a kind or both, e.g. a known site with a
            // new victim still logs while kinds are under the cap.
            bool newSite = sites.Count < MaxSites && sites.Add(site);
            bool newKind = kinds.Count < MaxKinds && kinds.Add(victimName + "|" + attackerName + "|" + site);
            if (!newSite && !newKind) return;
            // The victim's body comes from the health component's body member; the attacker's
            // comes from BodyOf on its GameObject.
            var victimBody = Alive(target) ? Read(target, "body") : null;
            var attackerBody = Alive(attacker) ? BodyOf(attacker) : null;
            // The closing notes appear only on the hit that brings a set to exactly its cap.
            CompatShieldPatcher.Log.LogWarning("Blast guard: a hit failed and the blast carried on (" + type + ": " + ex.Message + "). Victim " + victimName + ": body " + Has(target, "body") + ", inventory " + Has(victimBody, "inventory") + ", master " + Has(victimBody, "master") + ", shield " + Num(target, "shield") + "/" + Num(target, "fullShield") + ", barrier " + Num(target, "barrier") + ", health " + Num(target, "health") + "/" + Num(target, "fullHealth") + ". Attacker " + attackerName + ": body " + (Alive(attackerBody) ? "ok" : Alive(attacker) ? "null" : "unknown") + ", inventory " + Has(attackerBody, "inventory") + ", input bank " + Has(attackerBody, "inputBank") + ". Inflictor " + Name(inflictor) + ". Failed hit " + total + " this session. " +
                (newKind && kinds.Count == MaxKinds ? $"That is {MaxKinds} kinds, so from here only a new throw site gets a line; the count carries on. " : "") + (newSite && sites.Count == MaxSites ? $"That is {MaxSites} throw sites, the last new one logged. " : "") + "Thrown at: " + (stack.Length > 0 ? string.Join(" | ", stack) : "no stack trace"));
        }

        static string Name(object o)
        {
            return o == null ? "none" : !Alive(o) ? "destroyed" : NameOf(o);
        }

        /// <summary>Reads a member by name; property-backed ones (CharacterBody's inventory) have no FieldInfo.</summary>
        static object Read(object owner, string member)
        {
            if (!Alive(owner)) return null;
            var t = owner.GetType();
            var field = t.GetField(member, Any);
            // A field is tried first; otherwise a property of that name, or null if neither
            // exists.
            if (field != null) return field.GetValue(owner);
            return t.GetProperty(member, Any)?.GetValue(owner, null);
        }

        static string Has(object owner, string member)
        {
            if (!Alive(owner)) return "unknown";
            // Reports "ok" for a live member value, "null" for a missing or destroyed one, and
            // "unreadable" if reading throws.
            try { return Alive(Read(owner, member)) ? "ok" : "null"; } catch { return "unreadable"; }
        }

        static string Num(object owner, string member)
        {
            try
            {
                // A float prints with one decimal at most, so 12.34 gives "12.3" and 100 gives
                // "100"; a missing or non-float member is "unknown".
                return Read(owner, member) is float f ? f.ToString("0.#") : "unknown";
            }
            catch { return "unknown"; }
        }
    }
}
