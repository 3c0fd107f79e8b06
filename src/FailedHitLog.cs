using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace CompatShield
{
    // Per class of failed hit: each failure is counted, and each new kind of
    // failure and each new throw site gets one line, up to a cap for each. The
    // count carries on past the caps, and every tenfold milestone is named as it
    // passes.
    internal sealed class FailedHitLog
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        internal const int MaxKinds = 30, MaxSites = 30;
        const int StackFrames = 6;

        /// <summary>
        /// Unity's == makes a destroyed object equal null, so Unity objects are tested through
        /// UnityEngine.Object and anything else by a plain null check.
        /// </summary>
        static internal Func<object, bool> Alive = o => (object)(o as UnityEngine.Object) != null ? (UnityEngine.Object)o : o != null;

        static internal Func<object, string> NameOf = o => (o as UnityEngine.Object)?.name ?? (o == null ? null : o.ToString());

        // The attacker's body, when the attacker is a live GameObject and the body type is known.
        static internal Func<object, Type, object> BodyOf = (attacker, bodyType) =>
        {
            var go = attacker as UnityEngine.GameObject;
            // The UnityEngine.Object comparison also rejects a destroyed GameObject.
            if (go == null || bodyType == null) return null;
            return go.GetComponent(bodyType);
        };

        readonly string label;
        readonly string carriedOn;
        /// <summary>
        /// Milestones go 10, 100, 1000 and so on. Total rises by one at a time, so each is reached
        /// once.
        /// </summary>
        int total, nextMilestone = 10;
        bool describeFailed;
        readonly HashSet<string> kinds = new HashSet<string>();
        readonly HashSet<string> sites = new HashSet<string>();

        internal Type BodyType;
        internal int Total => total;

        internal FailedHitLog(string label, string carriedOn)
        {
            this.label = label;
            this.carriedOn = carriedOn;
        }

        /// <summary>
        /// This is kept apart from Note so a failure is counted even when describing it throws.
        /// </summary>
        internal void Count() => total++;

        internal void CouldNotDescribe(Exception e)
        {
            if (describeFailed) return;
            describeFailed = true;
            try { CompatShieldPatcher.Log.LogWarning(label + ": couldn't describe a failed hit (logged once): " + e); }
            catch { }
        }

        // One line per kind and one per throw site, then the count. `detail` is
        // this guard's own text, put in before the count.
        internal void Note(Exception ex, object victim, object attacker, object inflictor, string detail)
        {
            if (total >= nextMilestone)
            {
                nextMilestone *= 10;
                CompatShieldPatcher.Log.LogWarning(string.Format("{0}: {1} failed hits caught so far", label, total));
            }
            // With both sets full, later failures skip the reflection and stack parsing.
            if (kinds.Count >= MaxKinds && sites.Count >= MaxSites) return;

            var stack = (ex.StackTrace ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Take(StackFrames).ToArray();

            string victimName = Name(victim), attackerName = Name(attacker), inflictorName = Name(inflictor),
                   exName = ex.GetType().Name;
            // A site is the exception type plus the top frame. A kind adds the three names, so a
            // known site meeting a new victim is a new kind.
            string site = exName + "|" + (stack.Length > 0 ? stack[0] : "no stack trace");
            // The size is checked before Add, so a full set never grows.
            bool newSite = sites.Count < MaxSites && sites.Add(site);
            bool newKind = kinds.Count < MaxKinds && kinds.Add(victimName + "|" + attackerName + "|" + inflictorName + "|" + site);
            if (!newSite && !newKind) return;

            // An exception from reading body isn't caught here and reaches the caller's catch.
            var victimBody = Alive(victim) ? Read(victim, "body") : null;
            var attackerBody = Alive(attacker) ? BodyOf(attacker, BodyType) : null;
            // The cap notes appear only on the failure whose key fills a set.
            CompatShieldPatcher.Log.LogWarning(label + ": a hit failed and the " + carriedOn + " carried on (" + exName + ": " + ex.Message + "). Victim "
                + victimName + ": body " + Has(victim, "body")
                + ", inventory " + Has(victimBody, "inventory")
                + ", master " + Has(victimBody, "master")
                + ", shield " + Num(victim, "shield") + "/" + Num(victim, "fullShield")
                + ", barrier " + Num(victim, "barrier")
                + ", health " + Num(victim, "health") + "/" + Num(victim, "fullHealth")
                + ". Attacker " + attackerName + ": body " + (Alive(attackerBody) ? "ok" : Alive(attacker) ? "null" : "unknown")
                + ", inventory " + Has(attackerBody, "inventory")
                + ", input bank " + Has(attackerBody, "inputBank")
                + ". " + string.Format("Inflictor {0}. {1}Failed hit {2} this session. ", inflictorName, detail, total)
                + (newKind && kinds.Count == MaxKinds ? string.Format("That is {0} kinds, so from here only a new throw site gets a line; the count carries on. ", MaxKinds) : "")
                + (newSite && sites.Count == MaxSites ? string.Format("That is {0} throw sites, the last new one logged. ", MaxSites) : "")
                + "Thrown at: " + (stack.Length > 0 ? string.Join(" | ", stack) : "no stack trace"));
        }

        // A destroyed Unity object is a fake null, so the liveness check comes
        // before anything is read from it.
        static string Name(object o)
        {
            if (o == null) return "none";
            if (!Alive(o)) return "destroyed";
            return NameOf(o);
        }

        // Members of the game's objects are read by name, field first, then property.
        internal static object Read(object owner, string member)
        {
            // A null or destroyed owner reads as null. A throwing getter is not caught here.
            if (!Alive(owner)) return null;
            var t = owner.GetType();
            var f = t.GetField(member, Any);
            if (f != null) return f.GetValue(owner);
            var p = t.GetProperty(member, Any);
            return p == null ? null : p.GetValue(owner, null);
        }

        static string Has(object owner, string member)
        {
            if (!Alive(owner)) return "unknown";
            // A getter that throws is reported, not passed on.
            try { return Alive(Read(owner, member)) ? "ok" : "null"; }
            catch { return "unreadable"; }
        }

        static string Num(object owner, string member)
        {
            // Only a float is shown, rounded to at most one decimal: 123.46 gives 123.5, and 100
            // gives 100.
            try { return Read(owner, member) is float v ? v.ToString("0.#") : "unknown"; }
            catch { return "unknown"; }
        }

        internal void ResetForTest()
        {
            total = 0;
            nextMilestone = 10;
            kinds.Clear();
            sites.Clear();
            describeFailed = false;
        }
    }
}
