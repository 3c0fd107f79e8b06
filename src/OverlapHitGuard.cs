/*
 * Keeps one failing victim from ending a whole overlap attack by wrapping the per-victim hit in
 * OverlapAttack.PerformDamageServer in a catch. Apply stores the Harmony instance and game
 * assembly and waits for the first run start, which calls PatchGuard. PatchGuard checks the
 * method's signature, caches two message fields and the body type, and hands Harmony a transpiler.
 * The transpiler names each instruction with StepOf, lets FindRange find the span from the
 * TakeDamage argument loads through OnHitAll, and wraps it so a throw reaches Caught with the
 * attack message and the victim. Caught counts the failure and Note logs it once per new kind or
 * throw site, up to the caps.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using System.Linq;
using UnityEngine;
using System.Reflection;
using System.Reflection.Emit;

namespace CompatShield
{
    // Melee hits and area-damage zones hit one victim after another in one place,
    // and one failed hit used to end all of it.
    //
    // The hit is held in a catch inside the loop. Nothing a victim does is undone:
    // damage dealt before the failure stays dealt, and the targets after it are
    // still hit. Each failure is counted, and each new kind of failure is logged.
    public static class OverlapHitGuard
    {
        /// <summary>
        /// total counts every caught failure; nextMilestone is the next count (10, 100, 1000 and so
        /// on) that earns a summary line.
        /// </summary>
        static int total, nextMilestone = 10;
        /// <summary>
        /// Keys join the victim, source and inflictor names with the throw site; each new key gets
        /// one line, up to MaxKinds.
        /// </summary>
        static readonly HashSet<string> kinds = new HashSet<string>();
        /// <summary>
        /// Keys join the exception type with the top stack frame, so one throw site reached through
        /// many victims is keyed once; up to MaxSites.
        /// </summary>
        static readonly HashSet<string> sites = new HashSet<string>();
        internal const int MaxKinds = 30, MaxSites = 30;
        const int StackFrames = 6;
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        /// <summary>
        /// Set before the patch is tried, so only the first run start attempts it, whatever the
        /// outcome.
        /// </summary>
        static bool patched;
        static HarmonyLib.Harmony patcher;
        static Assembly game;
        /// <summary>
        /// Read off the attack message in Note; when the message lacks the field it stays null and
        /// that name logs as "none".
        /// </summary>
        static FieldInfo attackerField;
        static FieldInfo inflictorField;
        /// <summary>
        /// Looked up in the game's assembly for BodyOf; while it is null, BodyOf returns null.
        /// </summary>
        static Type bodyType;
        static string why;

        /// <summary>
        /// A Unity object is judged by the engine's own liveness check, so a destroyed one reads as
        /// dead though the reference isn't null; any other object is alive when not null.
        /// </summary>
        internal static Func<object, bool> Alive = o => (object)(o as UnityEngine.Object) != null ? (UnityEngine.Object)o : o != null;
        internal static Func<object, string> NameOf = o => (o as UnityEngine.Object)?.name ?? (o == null ? null : o.ToString());
        /// <summary>
        /// Null unless the object passed is a GameObject and bodyType is known; otherwise the
        /// component of that type.
        /// </summary>
        internal static Func<object, object> BodyOf = attacker =>
        {
            var go = attacker as UnityEngine.GameObject;
            if (go == null || bodyType == null) return null;
            return go.GetComponent(bodyType);
        };
        internal static int Total { get { return total; } }

        // A run is where the patch goes: OverlapAttack isn't loaded while the game
        // starts, so nothing can be patched until one has begun.
        public static void Apply(HarmonyLib.Harmony h, Assembly ror2)
        {
            try
            {
                patcher = h;
                game = ror2;
                var run = ror2.GetType("RoR2.Run");
                var on = run == null ? null : run.GetEvent("onRunStartGlobal", BindingFlags.Public | BindingFlags.Static);
                if (on == null) throw new MissingMemberException("RoR2.Run.onRunStartGlobal not found");
                on.AddEventHandler(null, Delegate.CreateDelegate(on.EventHandlerType,
                    typeof(OverlapHitGuard).GetMethod("OnRunStart", BindingFlags.Static | BindingFlags.NonPublic)));
            }
            catch (Exception e) { CompatShieldPatcher.Log.LogWarning("Overlap guard: can't watch run starts, not applied: " + e.Message); }
        }

        static void OnRunStart(object run)
        {
            if (patched) return;
            patched = true;
            try { PatchGuard(patcher, game.GetType("RoR2.OverlapAttack")); }
            catch (Exception e) { CompatShieldPatcher.Log.LogWarning("Overlap guard: can't patch OverlapAttack, not applied: " + e.Message); }
        }

        // Returns whether it was applied; split out so a test can say whether the
        // toolbox it needs is in a build.
        internal static bool PatchGuard(HarmonyLib.Harmony h, Type overlap)
        {
            // Both nested types are needed for the exact parameter list; if either is missing,
            // perform stays null and the warning below is logged.
            var message = overlap != null ? overlap.GetNestedType("OverlapAttackMessage", Any) : null;
            var info = overlap != null ? overlap.GetNestedType("OverlapInfo", Any) : null;
            var perform = message == null || info == null ? null : overlap.GetMethod("PerformDamageServer", Any,
                null, new[] { message, typeof(List<>).MakeGenericType(info) }, null);
            // Being static matters: the transpiler's ldarg.0 must load the attack message, not an
            // instance.
            if (perform == null || !perform.IsStatic || perform.ReturnType != typeof(void))
            {
                CompatShieldPatcher.Log.LogWarning("Overlap guard: OverlapAttack.PerformDamageServer(OverlapAttackMessage, List<OverlapInfo>) not found (game updated?), not applied");
                return false;
            }
            // Either lookup may be null; Note then logs that name as "none".
            attackerField = message.GetField("attacker", Any);
            inflictorField = message.GetField("inflictor", Any);
            bodyType = overlap.Assembly.GetType("RoR2.CharacterBody");
            // Only a transpiler run that finds and wraps the hit clears this, so a non-null value
            // after Patch means the guard didn't take.
            why = "the transpiler did not run";
            h.Patch(perform, transpiler: new HarmonyMethod(typeof(OverlapHitGuard).GetMethod("Transpiler", BindingFlags.Static | BindingFlags.NonPublic)));
            if (why != null)
            {
                CompatShieldPatcher.Log.LogWarning("Overlap guard: " + why + " in OverlapAttack.PerformDamageServer (game updated?), not applied");
                return false;
            }
            CompatShieldPatcher.Log.LogInfo("Overlap guard: one target's error no longer ends a melee hit or a damage zone tick, so a failed target can't make a zone fire again every tick");
            return true;
        }

        // The hit into one victim, in order: a call before it, TakeDamage with its
        // two arguments loaded from locals, then OnHitEnemy and OnHitAll. The hit
        // starts where the TakeDamage arguments are loaded and ends after OnHitAll;
        // what follows is outside the hit and carries on.
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            var code = instructions.ToList();
            int start, end;
            why = FindRange(code.Select(StepOf).ToList(), out start, out end);
            // Caught gets the attack message through ldarg.0 and the victim by repeating the
            // range's first instruction, the first of the two TakeDamage locals.
            if (why == null)
                why = CatchWrap.WrapRange(code, start, end, generator, typeof(Exception),
                    new[] {
                        new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0),
                        new CodeInstruction(code[start].opcode, code[start].operand)
                    },
                    typeof(OverlapHitGuard).GetMethod("Caught", BindingFlags.Static | BindingFlags.Public));
            // When FindRange finds no match, the list goes back as it came in.
            return code;
        }

        static string StepOf(CodeInstruction ci)
        {
            var called = ci.operand as MethodInfo;
            return StepOf(ci.opcode.Name, ci.opcode.FlowControl.ToString(),
                called != null ? called.Name : null, called != null && called.ReturnType == typeof(void));
        }

        /// <summary>
        /// Unlike HitShape.StepOf, ldarg.0 and stfld fall to "other" here; this FindRange never
        /// looks for them.
        /// </summary>
        internal static string StepOf(string opcode, string flow, string called, bool returnsVoid)
        {
            if (flow == "Branch" || flow == "Cond_Branch" || flow == "Return" || flow == "Throw") return "jump";
            if (opcode == "nop") return "nop";
            if (opcode == "ldloc" || opcode.StartsWith("ldloc.")) return "local";
            if (opcode == "call" || opcode == "callvirt")
                if (called != null) return (returnsVoid ? "void:" : "value:") + called;
            return "other";
        }

        internal static string FindRange(IList<string> steps, out int start, out int end)
        {
            start = end = -1;
            // The index of the unique step with this name, or -1 when it is missing or repeated.
            int Only(string name)
            {
                int i = steps.IndexOf(name);
                return i >= 0 && steps.Count(s => s == name) == 1 ? i : -1;
            }
            int takeDamage = Only("void:TakeDamage"), onHitEnemy = Only("void:OnHitEnemy"), onHitAll = Only("void:OnHitAll");
            // A missing call fails here too: Only gives -1, which is below any found index; with
            // TakeDamage at 6 and no OnHitEnemy, -1 < 6 refuses it.
            if (takeDamage < 0 || onHitEnemy < takeDamage || onHitAll < onHitEnemy)
                return "the damage calls aren't the expected shape";
            // Both TakeDamage arguments must come straight from locals, and the bound of 3 leaves
            // room for the call before them.
            if (takeDamage < 3 || steps[takeDamage - 1] != "local" || steps[takeDamage - 2] != "local")
                return "the TakeDamage arguments aren't the expected shape";
            // Steps back over nops from just before the first argument load to the void call that
            // has to precede it.
            int callBefore = takeDamage - 3;
            while (callBefore >= 0 && steps[callBefore] == "nop") callBefore--;
            if (callBefore < 0 || !steps[callBefore].StartsWith("void:"))
                return "the code before TakeDamage isn't the expected shape";
            // Branching into or out of a protected region isn't allowed in IL, so a jump anywhere
            // in the span refuses the body.
            for (int i = takeDamage - 2; i <= onHitAll; i++)
                if (steps[i] == "jump")
                    return "a jump in the middle of the damage calls";
            if (onHitAll + 1 >= steps.Count) return "nothing after the damage calls";
            // Example: void call at 3, locals at 4 and 5, TakeDamage at 6, OnHitEnemy at 9,
            // OnHitAll at 12, jump at 13 gives start 4 and end 12; step 13 is what carries on.
            start = takeDamage - 2;
            end = onHitAll;
            return null;
        }

        /// <summary>
        /// Entry point from the injected catch; the counter goes up first, so the count holds even
        /// if describing throws.
        /// </summary>
        public static void Caught(Exception e, object attackData, object victim)
        {
            total++;
            try { Note(e, attackData, victim); }
            catch (Exception f)
            {
                // A failure to describe is logged once per session and then ignored; the inner try
                // keeps a logging failure from leaving the catch.
                if (!describeFailed) { describeFailed = true; try { CompatShieldPatcher.Log.LogWarning("Overlap guard: couldn't describe a failed hit (logged once): " + f); } catch { } }
            }
        }
        static bool describeFailed;

        static void Note(Exception ex, object attackData, object victim)
        {
            // Checked before the caps, so milestones keep coming after both sets are full: the
            // 10th failure logs "10 failed hits", the next line comes at 100.
            if (total >= nextMilestone)
            {
                nextMilestone *= 10;
                CompatShieldPatcher.Log.LogWarning(string.Format("Overlap guard: {0} failed hits caught so far", total));
            }
            // With both sets full nothing new could be logged, so the reflection and stack work is
            // skipped.
            if (kinds.Count >= MaxKinds && sites.Count >= MaxSites) return;

            var attacker = attackData == null ? null : attackerField?.GetValue(attackData);
            var inflictor = attackData == null ? null : inflictorField?.GetValue(attackData);
            // Keeps up to StackFrames non-empty trimmed lines; the first one stands for the throw
            // site.
            var stack = (ex.StackTrace ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Take(StackFrames).ToArray();

            string victimName = Name(victim), attackerName = Name(attacker), inflictorName = Name(inflictor),
                   exName = ex.GetType().Name;
            string site = exName + "|" + (stack.Length > 0 ? stack[0] : "no stack trace");
            // The count check comes first and && skips Add on a full set, so neither set grows
            // past its cap. A known site with a new victim name gives newSite false and newKind
            // true, and still gets a line.
            bool newSite = sites.Count < MaxSites && sites.Add(site);
            bool newKind = kinds.Count < MaxKinds && kinds.Add(victimName + "|" + attackerName + "|" + inflictorName + "|" + site);
            if (!newSite && !newKind) return;

            // Bodies are read only from live objects, so a destroyed victim gives a null body and
            // "unknown" for its parts.
            var victimBody = Alive(victim) ? Read(victim, "body") : null;
            var attackerBody = Alive(attacker) ? BodyOf(attacker) : null;
            // Each lookup goes through Has or Num, which turn a missing, destroyed or throwing
            // member into text instead of an exception; the line that fills a set says so.
            CompatShieldPatcher.Log.LogWarning("Overlap guard: a hit failed and the attack carried on (" + exName + ": " + ex.Message + "). Victim "
                + victimName + ": body " + Has(victim, "body")
                + ", inventory " + Has(victimBody, "inventory")
                + ", master " + Has(victimBody, "master")
                + ", shield " + Num(victim, "shield") + "/" + Num(victim, "fullShield")
                + ", barrier " + Num(victim, "barrier")
                + ", health " + Num(victim, "health") + "/" + Num(victim, "fullHealth")
                + ". Attacker " + attackerName + ": body " + (Alive(attackerBody) ? "ok" : Alive(attacker) ? "null" : "unknown")
                + ", inventory " + Has(attackerBody, "inventory")
                + ", input bank " + Has(attackerBody, "inputBank")
                + ". " + string.Format("Inflictor {0}. Failed hit {1} this session. ", inflictorName, total)
                + (newKind && kinds.Count == MaxKinds ? string.Format("That is {0} kinds, so from here only a new throw site gets a line; the count carries on. ", MaxKinds) : "")
                + (newSite && sites.Count == MaxSites ? string.Format("That is {0} throw sites, the last new one logged. ", MaxSites) : "")
                + "Thrown at: " + (stack.Length > 0 ? string.Join(" | ", stack) : "no stack trace"));
        }

        /// <summary>
        /// A destroyed Unity object is tested before NameOf, so its name is never read.
        /// </summary>
        static string Name(object o)
        {
            if (o == null) return "none";
            if (!Alive(o)) return "destroyed";
            return NameOf(o);
        }

        /// <summary>
        /// Field first, then property, with any binding; a dead owner or a name with neither gives
        /// null.
        /// </summary>
        static object Read(object owner, string member)
        {
            if (!Alive(owner)) return null;
            var t = owner.GetType();
            var f = t.GetField(member, Any);
            if (f != null) return f.GetValue(owner);
            var p = t.GetProperty(member, Any);
            return p == null ? null : p.GetValue(owner, null);
        }
        /// <summary>
        /// "unknown" for a dead or null owner, "null" for a null or destroyed member, "unreadable"
        /// when reading throws.
        /// </summary>
        static string Has(object owner, string member)
        {
            if (!Alive(owner)) return "unknown";
            try { return Alive(Read(owner, member)) ? "ok" : "null"; }
            catch { return "unreadable"; }
        }
        /// <summary>
        /// Only a float prints, with at most one decimal, such as 110 or 37.5; anything else or a
        /// throw gives "unknown".
        /// </summary>
        static string Num(object owner, string member)
        {
            try { return Read(owner, member) is float v ? v.ToString("0.#") : "unknown"; }
            catch { return "unknown"; }
        }
        internal static void ResetForTest()
        {
            total = 0;
            nextMilestone = 10;
            kinds.Clear();
            sites.Clear();
            // Clears the counts, both sets, the once-only flag and patched so a test can run
            // OnRunStart again; the cached fields and bodyType stay.
            patched = describeFailed = false;
        }
    }
}
