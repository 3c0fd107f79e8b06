using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using UnityEngine;
using Debug = System.Diagnostics.Debug;
using MethodInfo = System.Reflection.MethodInfo;
using StackFrame = System.Diagnostics.StackFrame;
using StackTrace = System.Diagnostics.StackTrace;

namespace CompatShield
{
    /// <summary>
    /// Diagnostic: when someone is hurt badly, writes down who did it and with what.
    /// "Badly" is one hit that takes a quarter of a player's full health or more, or the
    /// last of it, or a player's death.
    ///
    /// It reads what the game itself reports about hits: the server's damage-dealt and
    /// character death events carry a DamageReport that names the victim and their body,
    /// the attacker and their body, the damage taken, the health it was measured against,
    /// the proc mask and coefficient, the damage type, and the hit point.
    ///
    /// Member names are resolved by name at runtime, not at build time, so a rename fails
    /// in the listing below and is said once, not silently.
    ///
    /// Each source of hits is given a few lines per run and then counted silently, and a
    /// run is given a ceiling of its own on top, with one summary of what each source did
    /// at the end.
    /// </summary>
    public static class BigHitTracer
    {
        // Members whose names are decided when they are found, because their types live in
        // the game's own assemblies: read here so a rename says what it is, once.
        internal static readonly string[] Needs = new string[]
        {
            "RoR2.GlobalEventManager|onServerDamageDealt|event",
            "RoR2.GlobalEventManager|onCharacterDeathServer|event",
            "RoR2.DamageReport|victim|field",
            "RoR2.DamageReport|victimBody|field",
            "RoR2.DamageReport|damageInfo|field",
            "RoR2.DamageReport|attacker|field",
            "RoR2.DamageReport|attackerBody|field",
            "RoR2.DamageReport|attackerTeamIndex|field",
            "RoR2.DamageReport|attackerOwnerMaster|field",
            "RoR2.DamageReport|dotType|field",
            "RoR2.DamageReport|damageDealt|field",
            "RoR2.DamageReport|combinedHealthBeforeDamage|field",
            "RoR2.DamageInfo|damage|field",
            "RoR2.DamageInfo|crit|field",
            "RoR2.DamageInfo|inflictor|field",
            "RoR2.DamageInfo|position|field",
            "RoR2.DamageInfo|procChainMask|field",
            "RoR2.DamageInfo|procCoefficient|field",
            "RoR2.DamageInfo|damageType|field",
            "RoR2.DamageTypeCombo|damageType|field",
            "RoR2.DamageTypeCombo|damageTypeExtended|field",
            "RoR2.DamageTypeCombo|damageSource|field",
            "RoR2.CharacterBody|isPlayerControlled|property",
            "RoR2.CharacterBody|damage|property",
            "RoR2.CharacterBody|corePosition|property",
            "RoR2.CharacterBody|inventory|property",
            "RoR2.HealthComponent|fullCombinedHealth|property",
            "RoR2.Util|GetBestBodyName|method|GameObject",
            "RoR2.Util|GetBestMasterName|method|CharacterMaster",
            "RoR2.Inventory|GetItemCountEffective|method|ItemDef",
            "RoR2.RoR2Content+Items|InvadingDoppelganger|field",
        };

        // The place of a hit: the active scene and the run's own clock (LagTracer.RunClock).
        internal static Func<string> Where = () => "in " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + " (" + LagTracer.RunClock() + ")";

        /// <summary>
        /// The call path for a hit, replaceable by tests like Where.
        /// </summary>
        internal static Func<string> Path = DefaultPath;

        // Reads one report into one hit's fields. Held in fields like Path and Where above so
        // tests can replace them; ResetForTest gives each its default back.
        internal static Func<object, Hit> Light = DefaultLight;
        internal static Func<object, Hit, Hit> Full = DefaultFull;

        // internal so the tests can switch it on without a run.
        internal static bool Running;

        /// <summary>
        /// hooked guards Apply, subscribed keeps the damage events attached across runs, broken
        /// stops handling until ResetForTest, and capSaid makes the run-ceiling notice appear once
        /// per run.
        /// </summary>
        private static bool hooked, subscribed, broken, capSaid;
        private static int lines, failures;
        private static readonly Dictionary<string, int> seen = new Dictionary<string, int>(StringComparer.Ordinal);
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic;

        // A hit of this share of full health or more, once, in one go, is a "big hit".
        internal const float ShareOfFullHealth = 0.25f;
        // Lines per source per run, then silence and one summary line at the end of the run.
        internal const int PerSourceLines = 5;
        // How many sources the closing summary names.
        internal const int SummarySources = 8;
        /// <summary>
        /// Unreadable hits, over the whole session, before the tracer stops.
        /// </summary>
        internal const int MaxFailures = 20;
        // Lines per run over all sources.
        internal const int PerRunLines = 60;
        internal const int PerSourcePaths = 2;
        /// <summary>
        /// Names shown in one path; the rest appear only as a count.
        /// </summary>
        internal const int PathFrames = 12;

        public static void Apply()
        {
            if (hooked) return;
            // Set before the try, so an Apply that fails is not attempted again.
            hooked = true;
            try
            {
                Type run = Type.GetType("RoR2.Run, RoR2");
                foreach (var pair in new[] { new { Ev="onRunStartGlobal", M="OnRunStart" },
                                             new { Ev="onRunDestroyGlobal", M="OnRunDestroy" } })
                {
                    EventInfo ev = run?.GetEvent(pair.Ev, BindingFlags.Public | BindingFlags.Static);
                    if (ev == null) throw new MissingMemberException("RoR2.Run." + pair.Ev + " not found");
                    // The handlers take object so they bind without build-time game types.
                    // CreateDelegate accepts this only while the event's argument is a reference
                    // type, and otherwise throws into the catch below.
                    ev.AddEventHandler(null, Delegate.CreateDelegate(ev.EventHandlerType,
                        typeof(BigHitTracer).GetMethod(pair.M, BindingFlags.Static | BindingFlags.NonPublic)));
                }
                CompatShieldPatcher.Log.LogInfo("Big-hit tracer: during a run, logs who and what dealt any hit that takes " +
                    Num(ShareOfFullHealth * 100f, "0") + "% or more of a player's full health, or " +
                    "the last of it, and every player death (up to " + PerSourceLines +
                    " lines per source, " + PerRunLines + " per run, then a summary)");
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogWarning("Big-hit tracer: can't watch runs, not applied: " + e.Message);
            }
        }

        // A new run resets the counters, and the damage events are attached for the first one.
        private static void OnRunStart(object run)
        {
            try
            {
                // Cleared before subscribing, so a run that fails to start carries nothing over
                // from the last one.
                ResetRun();
                if (!subscribed)
                {
                    Subscribe(Type.GetType("RoR2.GlobalEventManager, RoR2"));
                    // Set only after Subscribe returns, so a failed attach is retried at the next
                    // run start.
                    subscribed = true;
                }
                // Set last, so handlers stay idle unless everything above succeeded.
                Running = true;
            }
            catch (Exception e)
            {
                Running = false;
                CompatShieldPatcher.Log.LogWarning("Big-hit tracer: couldn't start for this run: " + e.Message);
            }
        }

        // At the end of every run: how many hits from how many sources, most first, or
        // nothing at all if no hit was counted.
        private static void OnRunDestroy(object run)
        {
            // Cleared first, so a hit arriving during teardown is ignored. A run that never
            // started prints no summary.
            bool was = Running;
            Running = false;
            if (!was) return;
            try
            {
                string s = Summary();
                if (s != null) CompatShieldPatcher.Log.LogInfo(s);
            }
            catch { }
        }

        /// <summary>
        /// All or nothing: every event is looked up and every delegate created before any is
        /// attached. Throws MissingMemberException naming the first event not found.
        /// </summary>
        internal static void Subscribe(Type events)
        {
            var want = new[]
            {
                new { Ev = "onServerDamageDealt", M = "OnDamage" },
                new { Ev = "onCharacterDeathServer", M = "OnDeath" },
            };
            var evs = new List<EventInfo>();
            foreach (var w in want)
            {
                EventInfo ev = events?.GetEvent(w.Ev, BindingFlags.Public | BindingFlags.Static);
                if (ev == null) throw new MissingMemberException("RoR2.GlobalEventManager." + w.Ev + " not found");
                evs.Add(ev);
            }
            // Check every event can be subscribed to first, so a failure never leaves one hooked.
            var handlers = new List<Delegate>();
            for (int i = 0; i < want.Length; i++)
                handlers.Add(Delegate.CreateDelegate(evs[i].EventHandlerType, typeof(BigHitTracer)
                    .GetMethod(want[i].M, BindingFlags.Static | BindingFlags.NonPublic)));
            for (int i = 0; i < want.Length; i++) evs[i].AddEventHandler(null, handlers[i]);
        }

        private static void OnDamage(object report) { Handle(report, false); }
        private static void OnDeath(object report) { Handle(report, true); }

        private static Func<object, bool> filter;
        private static Type filterType;
        private static Members members;
        private static object lastInfo;

        private static void Handle(object report, bool death)
        {
            if (!Running || broken || report == null) return;
            try
            {
                Type reportType = report.GetType();
                // Cached by the report type.
                if (reportType != filterType) { filter = BuildPlayerFilter(reportType); filterType = reportType; }
                if (!filter(report)) return;

                Hit hit = Light(report);
                hit.Death = death;
                if (death)
                {
                    // The death event and the damage event for the same hit carry the same
                    // DamageInfo, so that tells the two apart: a death whose hit already got
                    // a line from the damage event gets no second one.
                    if (hit.Info != null && hit.Info == lastInfo) return;
                }
                else if (!Qualifies(hit.Dealt, hit.Before, hit.Full)) return;

                // The rest of the report is read only once the hit is known to qualify.
                hit = Full(report, hit);
                // Falls are left out.
                if (!death && hit.DamageType != null &&
                    hit.DamageType.IndexOf("FallDamage", StringComparison.Ordinal) >= 0) return;
                // Set for every hit that reaches Consider, printed or not, so the death that
                // follows a hit held back by a ceiling is skipped as well. The DamageInfo is
                // compared by reference.
                lastInfo = hit.Info;
                Consider(hit);
            }
            catch (MissingMemberException e)
            {
                // One line, then quiet: a renamed member fails the same way every hit after this.
                broken = true;
                CompatShieldPatcher.Log.LogWarning("Big-hit tracer: the game's damage report changed shape, not applied: " + e.Message);
            }
            catch (Exception e)
            {
                // Never reset between runs, so both the one-time line and the limit of 20 apply to
                // the whole session.
                failures += 1;
                if (failures == 1)
                    CompatShieldPatcher.Log.LogWarning("Big-hit tracer: couldn't read a hit (logged once): " +
                        e.GetType().Name + ": " + e.Message);
                if (failures >= MaxFailures)
                {
                    broken = true;
                    CompatShieldPatcher.Log.LogWarning("Big-hit tracer: stopped after " + MaxFailures + " hits it couldn't read");
                }
            }
        }

        // A hit qualifies if it took at least the set share of full health, or the last of it.
        internal static bool Qualifies(float dealt, float before, float full)
        {
            // Written as !(x > 0) so NaN is rejected along with zero and negatives; without full
            // health there is no share to measure.
            if (!(dealt > 0f) || !(full > 0f)) return false;
            // The 0.01 allowance absorbs float rounding, so a hit that exactly empties health
            // still counts as taking the last of it. With full health 400 the share threshold is
            // 100: a hit of 100 qualifies on share, and a hit of 60 against 60 left qualifies as
            // the last of it.
            return dealt >= full * ShareOfFullHealth || (before > 0f && dealt >= before - 0.01f);
        }

        // Whether the report's victim has a body and it is player-controlled. Compiled once
        // per report type as an expression tree, with a reflection fallback if that fails.
        internal static Func<object, bool> BuildPlayerFilter(Type reportType)
        {
            FieldInfo victimBody = reportType.GetField("victimBody", Any);
            PropertyInfo player = victimBody?.FieldType.GetProperty("isPlayerControlled", Any);
            // Checked before compiling so that a renamed member surfaces as
            // MissingMemberException, which stops the tracer for good, rather than as a general
            // failure.
            if (victimBody == null || player == null || player.PropertyType != typeof(bool) ||
                player.GetGetMethod(true) == null)
                throw new MissingMemberException(reportType.FullName + ".victimBody.isPlayerControlled");
            try
            {
                ParameterExpression p = Expression.Parameter(typeof(object), "report");
                // Builds ((ReportType)report).victimBody != null && victimBody.isPlayerControlled.
                // The null test compares references, not Unity's overloaded ==, and the reflection
                // fallback below does the same.
                MemberExpression body = Expression.Field(Expression.Convert(p, reportType), victimBody);
                BinaryExpression e = Expression.AndAlso(
                    Expression.ReferenceNotEqual(body, Expression.Constant(null, typeof(object))),
                    Expression.Property(body, player));
                return Expression.Lambda<Func<object, bool>>(e, p).Compile();
            }
            catch
            {
                return report =>
                {
                    object body = victimBody.GetValue(report);
                    return body != null && (bool)player.GetValue(body);
                };
            }
        }

        // Applies the ceilings and logs one hit; internal so tests can drive it without the game.
        internal static bool Consider(Hit h)
        {
            // Summary splits this key on '|', so the order attacker, inflictor, type must stay the
            // same in both places.
            string source = (h.AttackerBody ?? "no attacker") + "|" + (h.Inflictor ?? "nothing named") + "|" +
                (h.DamageType ?? "?");
            // Every hit is counted here, before either ceiling, so the summary tallies hits that
            // were never printed. For example, the sixth hit from one source is counted but gets
            // no line.
            seen.TryGetValue(source, out int before);
            int nth = before + 1;
            seen[source] = nth;
            if (nth > PerSourceLines) return false;
            // Checked after the per-source ceiling, so a hit already past its source's five lines
            // never triggers the run-ceiling notice.
            if (lines >= PerRunLines)
            {
                if (!capSaid)
                {
                    capSaid = true;
                    CompatShieldPatcher.Log.LogInfo("Big-hit tracer: " + PerRunLines + " lines this run; further hits are " +
                        "only counted for the summary at run end");
                }
                return false;
            }

            lines += 1;
            string path = null;
            // Only the first two lines from a source carry a path, since each one walks the whole
            // stack.
            if (nth <= PerSourcePaths)
            {
                // "" means the path was tried and could not be read, while null, when the source
                // is past PerSourcePaths, means it was left out. Describe words the two
                // differently.
                try { path = Path() ?? ""; } catch { path = ""; }
            }
            string where;
            try { where = Where(); } catch { where = "(place unknown)"; }
            CompatShieldPatcher.Log.LogInfo(Describe(h, where, path, nth));
            return true;
        }

        /// <summary>
        /// Invariant culture, so numbers use '.' whatever the machine's locale.
        /// </summary>
        private static string Num(float v, string format) { return v.ToString(format, CultureInfo.InvariantCulture); }

        /// <summary>
        /// What one hit comes down to in the log, as one line.
        /// </summary>
        internal static string Describe(Hit h, string where, string path, int nth)
        {
            var text = new StringBuilder(h.Death ? "Player death: " : "Big hit: ");
            text.Append(h.Victim ?? "?").Append(" (").Append(h.VictimBody ?? "?").Append(')');
            // For example, 140 dealt of 400 full health prints "35". Without full health the share
            // prints "?".
            string share = h.Full > 0f ? Num(h.Dealt / h.Full * 100f, "0") : "?";
            if (h.Death)
            {
                text.Append(" died to a hit of " + Num(h.Dealt, "0") + " (" + share + "% of " +
                    Num(h.Full, "0") + " full health; had " + Num(h.Before, "0") + ")");
            }
            else
            {
                // Must match the second clause of Qualifies, so that a hit which qualified as the
                // last of it is worded that way.
                bool took_last = h.Before > 0f && h.Dealt >= h.Before - 0.01f;
                text.Append(" lost " + share + "% of full health in one hit (" + Num(h.Dealt, "0") + " of " + Num(h.Full, "0") +
                    "; had " + Num(h.Before, "0"));
                text.Append(took_last ? ", which took the last of it)" : ")");
            }
            text.Append(' ').Append(where ?? "(place unknown)").Append(". From: ");
            if (h.AttackerBody == null) text.Append("no attacker");
            else
            {
                text.Append(h.Attacker ?? h.AttackerBody).Append(" (").Append(h.AttackerBody)
                    .Append(", team ").Append(h.AttackerTeam ?? "none");
                if (h.Umbra) text.Append(", an Umbra");
                if (h.Self) text.Append(", the victim's own body");
                if (h.Owner != null) text.Append(", minion of ").Append(h.Owner);
                text.Append(')');
            }
            text.Append(". Carried by: ").Append(h.Inflictor ?? "nothing named");
            text.Append(". Type: ").Append(h.DamageType ?? "?");
            // A skill slot of "NoneSpecified" or "0" is left out.
            if (h.Source != null && h.Source != "NoneSpecified" && h.Source != "0")
                text.Append(", skill slot ").Append(h.Source);
            if (h.Dot != null) text.Append(", damage over time ").Append(h.Dot);
            text.Append(h.Crit ? "; crit" : "; no crit");
            text.Append("; proc coefficient ").Append(Num(h.ProcCoefficient, "0.##"));
            text.Append("; procs ").Append(string.IsNullOrEmpty(h.Procs) ? "none" : h.Procs);
            text.Append("; raw damage ").Append(Num(h.Raw, "0"));
            // For example, a raw damage of 360 against an attacker damage stat of 12 prints "30x".
            // The multiple is omitted when the stat is 0.
            if (h.AttackerDamage > 0f) text.Append(" = ").Append(Num(h.Raw / h.AttackerDamage, "0.#")).Append("x the attacker's damage stat");
            // Stays 0 when the victim body or the DamageInfo was missing.
            text.Append("; hit point ").Append(Num(h.Distance, "0")).Append(" m from the victim");
            if (path == null) text.Append(". Hit " + nth + " from this source, path left out");
            else text.Append(". Path: ").Append(path.Length == 0 ? "(not readable)" : path);
            return text.ToString();
        }

        /// <summary>
        /// The run's tally, or nothing if no hit was counted: the most frequent source first
        /// (ties by name, so two runs with the same hits give the same line).
        /// </summary>
        internal static string Summary()
        {
            if (seen.Count == 0) return null;
            // This sum includes hits past both ceilings.
            int hits = seen.Values.Sum();
            IEnumerable<string> top = seen
                .OrderByDescending(p => p.Value)
                .ThenBy(p => p.Key, StringComparer.Ordinal)
                .Take(SummarySources)
                .Select(p =>
                {   // the key is "attacker|inflictor|type"
                    string[] parts = p.Key.Split('|');
                    // Guards a key that splits into fewer than three parts.
                    return parts[0] + " via " + (parts.Length > 1 ? parts[1] : "?") + " (" + (parts.Length > 2 ? parts[2] : "?") + ") x" + p.Value;
                });
            return "Big hits this run: " + hits + " from " + seen.Count + " source(s), most first: " +
                string.Join("; ", top) + (seen.Count > SummarySources ? "; ..." : "");
        }

        /// <summary>
        /// Turns one stack frame's method (and its declaring type) into a readable dotted
        /// name, or null if it isn't one worth printing (ours, .NET's, hook and detour
        /// plumbing). For a detour's generated method, the part after "DMD&lt;" is kept with
        /// its parameter detail trimmed.
        /// </summary>
        internal static string FrameName(string type, string method, bool takesDelegateFirst)
        {
            if (string.IsNullOrEmpty(method)) return null;
            int d = method.IndexOf("DMD<", StringComparison.Ordinal);
            if (d >= 0)
            {
                int end = method.LastIndexOf('>');
                // Covers both a missing '>' (end is -1) and an empty "DMD<>".
                if (end <= d + 4) return null;
                // Keeps what lies between "DMD<" and the last '>'. "DMD<System.Void
                // Foo::Bar(System.Int32)>" becomes "System.Void Foo::Bar(System.Int32)", then
                // "System.Void Foo::Bar", then "Foo::Bar", then "Foo.Bar".
                string name = method.Substring(d + 4, end - d - 4);
                int paren = name.IndexOf('(');
                if (paren >= 0) name = name.Substring(0, paren);
                int space = name.LastIndexOf(' ');
                if (space >= 0) name = name.Substring(space + 1);
                name = name.Replace("::", ".");
                return name.Length > 0 && !Plumbing(name) ? name : null;
            }
            if (method.StartsWith("Hook<", StringComparison.Ordinal) ||
                method.StartsWith("Trampoline<", StringComparison.Ordinal) ||
                method.StartsWith("Chain<", StringComparison.Ordinal) ||
                method.StartsWith("Glue:", StringComparison.Ordinal)) return null;
            // The prefix test also drops this class's nested types. Frames whose method takes a
            // delegate first are dropped here and counted as hook frames by DefaultPath.
            if (type == null || takesDelegateFirst || type.StartsWith("CompatShield.BigHitTracer", StringComparison.Ordinal) ||
                type.StartsWith("System.", StringComparison.Ordinal) || type.StartsWith("MonoMod.", StringComparison.Ordinal) ||
                type.StartsWith("HarmonyLib.", StringComparison.Ordinal) || type.StartsWith("On.", StringComparison.Ordinal) ||
                type.StartsWith("IL.", StringComparison.Ordinal)) return null;
            // Nested types use '+' in FullName and are joined with '.'.
            String joined = type.Replace('+', '.') + "." + method;
            return Plumbing(joined) ? null : joined;
        }

        // The frames every hit passes through on its way to the handlers, left out of paths.
        private static bool Plumbing(string name)
        {
            return name == "RoR2.GlobalEventManager.ServerDamageDealt" ||
                   name == "RoR2.GlobalEventManager.OnCharacterDeath" ||
                   name.StartsWith("RoR2.HealthComponent.TakeDamage", StringComparison.Ordinal);
        }

        /// <summary>
        /// Folds one stack's caller names (innermost first) and the count of hook frames that
        /// weren't readable into one line: consecutive repeats collapsed, capped at PathFrames,
        /// or a hook-only line when no frame had a readable name. Empty means nothing was readable.
        /// </summary>
        internal static string JoinPath(List<string> names, int hooks)
        {
            var kept = new List<string>();
            foreach (string n in names ?? new List<string>())
                if (n != null && (kept.Count <= 0 || kept[kept.Count - 1] != n)) kept.Add(n);
            // An empty string means nothing was readable. Consider passes it on, and Describe
            // prints "(not readable)" for it.
            if (kept.Count == 0) return hooks > 0 ? "(" + hooks + " hook frames, nothing else readable)" : "";
            // With 15 kept names, the first 12 are joined and " < ... 3 more" is appended.
            int rest = Math.Max(0, kept.Count - PathFrames);
            return string.Join(" < ", kept.Take(PathFrames)) + (rest > 0 ? " < ... " + rest + " more" : "") +
                (hooks > 0 ? " (" + hooks + " hook frames left out)" : "");
        }

        // Walks the current stack and names its readable frames, innermost first; frames of
        // hooks that take a delegate first are only counted.
        private static string DefaultPath()
        {
            // No file information is needed, only method names. GetFrames can return null.
            StackFrame[] frames = new StackTrace(false).GetFrames();
            var names = new List<string>();
            int hooks = 0;
            if (frames == null) return "";
            foreach (StackFrame f in frames)
            {
                MethodBase m = null;
                // Some frames yield no method or throw when asked, and they are skipped.
                try { m = f.GetMethod(); } catch { }
                if (m == null) continue;
                bool takes_delegate = false;
                try
                {
                    ParameterInfo[] p = m.GetParameters();
                    takes_delegate = p.Length > 0 && typeof(Delegate).IsAssignableFrom(p[0].ParameterType);
                }
                catch { }
                string declaring = null;
                try { declaring = m.DeclaringType?.FullName; } catch { }
                string name = FrameName(declaring, m.Name, takes_delegate);
                if (name == null)
                {
                    // System frames are excluded from the count, matching FrameName, which drops
                    // them as .NET's own frames rather than as hooks.
                    if (takes_delegate && declaring != null && !declaring.StartsWith("System.", StringComparison.Ordinal)) hooks += 1;
                    continue;
                }
                names.Add(name);
            }
            return JoinPath(names, hooks);
        }

        /// <summary>
        /// Finds every member listed in Needs, keyed by "type|member"; a method is matched by
        /// its name and its one parameter's type name. Throws naming all that are missing.
        /// </summary>
        internal static Dictionary<string, MemberInfo> ResolveAll(Func<string, Type> typeOf)
        {
            var members = new Dictionary<string, MemberInfo>(StringComparer.Ordinal);
            var missing = new List<string>();
            foreach (string need in Needs)
            {
                string[] parts = need.Split('|');
                // asm.GetType understands the '+' in "RoR2.RoR2Content+Items" as a nested type.
                Type t = typeOf(parts[0]);
                MemberInfo m = null;
                if (t != null)
                {
                    if (parts[2] == "event")
                        m = t.GetEvent(parts[1], Any);
                    else if (parts[2] == "field")
                        m = t.GetField(parts[1], Any);
                    else if (parts[2] == "property")
                        m = t.GetProperty(parts[1], Any);
                    else if (parts[2] == "method")
                        m = t.GetMethods(Any)
                            .FirstOrDefault(x => x.Name == parts[1] && x.GetParameters().Length == 1 &&
                                x.GetParameters()[0].ParameterType.Name == parts[3]);
                }
                // Every missing member is collected before throwing, so one message names all
                // renames at once.
                if (m == null) missing.Add(parts[0] + "." + parts[1]);
                else members[parts[0] + "|" + parts[1]] = m;
            }
            if (missing.Count > 0) throw new MissingMemberException(string.Join(", ", missing));
            return members;
        }

        private static string Short(string name)
        {
            // Unity appends "(Clone)" to each instantiated copy, so "Foo(Clone)(Clone)" becomes
            // "Foo".
            while (name != null && name.EndsWith("(Clone)", StringComparison.Ordinal))
                name = name.Substring(0, name.Length - 7);
            return name?.Trim();
        }

        // The report's members, resolved together by name on first use.
        internal sealed class Members
        {
            public FieldInfo Victim, VictimBody, Info, Attacker, AttackerBody, AttackerTeam, OwnerMaster, DotType, Dealt;
            public FieldInfo Before, Damage, Crit, Inflictor, Position, Procs, ProcCoefficient, DamageType;
            public FieldInfo TypeBase, TypeExtended, TypeSource, UmbraItem;
            public PropertyInfo BodyDamage, CorePosition, Inventory, FullHealth;
            public MethodInfo BodyName, MasterName, ItemCount;

            private static T Get<T>(Dictionary<string, MemberInfo> m, string key) where T : MemberInfo
            {
                // Throws when the key is absent or resolved to a different kind of member.
                if (m != null && m.TryGetValue(key, out MemberInfo v) && v is T t) return t;
                throw new MissingMemberException(key.Replace('|', '.'));
            }

            internal static Members From(Dictionary<string, MemberInfo> m)
            {
                return new Members
                {
                    Victim = Get<FieldInfo>(m, "RoR2.DamageReport|victim"),
                    VictimBody = Get<FieldInfo>(m, "RoR2.DamageReport|victimBody"),
                    Info = Get<FieldInfo>(m, "RoR2.DamageReport|damageInfo"),
                    Attacker = Get<FieldInfo>(m, "RoR2.DamageReport|attacker"),
                    AttackerBody = Get<FieldInfo>(m, "RoR2.DamageReport|attackerBody"),
                    AttackerTeam = Get<FieldInfo>(m, "RoR2.DamageReport|attackerTeamIndex"),
                    OwnerMaster = Get<FieldInfo>(m, "RoR2.DamageReport|attackerOwnerMaster"),
                    DotType = Get<FieldInfo>(m, "RoR2.DamageReport|dotType"),
                    Dealt = Get<FieldInfo>(m, "RoR2.DamageReport|damageDealt"),
                    Before = Get<FieldInfo>(m, "RoR2.DamageReport|combinedHealthBeforeDamage"),
                    Damage = Get<FieldInfo>(m, "RoR2.DamageInfo|damage"),
                    Crit = Get<FieldInfo>(m, "RoR2.DamageInfo|crit"),
                    Inflictor = Get<FieldInfo>(m, "RoR2.DamageInfo|inflictor"),
                    Position = Get<FieldInfo>(m, "RoR2.DamageInfo|position"),
                    Procs = Get<FieldInfo>(m, "RoR2.DamageInfo|procChainMask"),
                    ProcCoefficient = Get<FieldInfo>(m, "RoR2.DamageInfo|procCoefficient"),
                    DamageType = Get<FieldInfo>(m, "RoR2.DamageInfo|damageType"),
                    TypeBase = Get<FieldInfo>(m, "RoR2.DamageTypeCombo|damageType"),
                    TypeExtended = Get<FieldInfo>(m, "RoR2.DamageTypeCombo|damageTypeExtended"),
                    TypeSource = Get<FieldInfo>(m, "RoR2.DamageTypeCombo|damageSource"),
                    BodyDamage = Get<PropertyInfo>(m, "RoR2.CharacterBody|damage"),
                    CorePosition = Get<PropertyInfo>(m, "RoR2.CharacterBody|corePosition"),
                    Inventory = Get<PropertyInfo>(m, "RoR2.CharacterBody|inventory"),
                    FullHealth = Get<PropertyInfo>(m, "RoR2.HealthComponent|fullCombinedHealth"),
                    BodyName = Get<MethodInfo>(m, "RoR2.Util|GetBestBodyName"),
                    MasterName = Get<MethodInfo>(m, "RoR2.Util|GetBestMasterName"),
                    ItemCount = Get<MethodInfo>(m, "RoR2.Inventory|GetItemCountEffective"),
                    UmbraItem = Get<FieldInfo>(m, "RoR2.RoR2Content+Items|InvadingDoppelganger"),
                };
            }
        }

        // One hit as the log line needs it.
        public struct Hit
        {
            public bool Death;
            public bool Self;
            public bool Umbra;
            public bool Crit;
            public string Victim;
            public string VictimBody;
            public string Attacker;
            public string AttackerBody;
            public string AttackerTeam;
            public string Owner;
            public string Inflictor;
            public string DamageType;
            public string Source;
            public string Procs;
            public string Dot;
            public float Dealt;
            public float Before;
            public float Full;
            public float Raw;
            public float AttackerDamage;
            public float ProcCoefficient;
            public float Distance;
            public object Info;
        }

        // What is needed to decide whether a hit qualifies: the damage dealt, the health
        // before it and the victim's full health.
        private static Hit DefaultLight(object report)
        {
            if (members == null)
            {
                Assembly asm = report.GetType().Assembly;
                // Resolved against the report's own assembly, once. On failure members stays null,
                // but Handle sets broken, so this is not retried.
                members = Members.From(ResolveAll(n => asm.GetType(n)));
            }
            Members m = members;
            // These are unboxing casts. A changed field type throws InvalidCastException, which
            // counts toward MaxFailures rather than stopping the tracer at once.
            var h = new Hit { Dealt = (float)m.Dealt.GetValue(report), Before = (float)m.Before.GetValue(report),
                              Info = m.Info.GetValue(report) };
            // Typed as UnityEngine.Object so that != uses Unity's null check and a destroyed
            // victim counts as absent. Full then stays 0, so Qualifies rejects the hit and
            // Describe prints "?" for the share.
            var v = m.Victim.GetValue(report) as UnityEngine.Object;
            if (v != null) h.Full = (float)m.FullHealth.GetValue(v, null);
            return h;
        }

        // The rest: read only for a hit that qualifies.
        private static Hit DefaultFull(object report, Hit h)
        {
            Members m = members;
            var vb = m.VictimBody.GetValue(report) as Component;
            GameObject victim = vb != null ? vb.gameObject : null;
            if (victim != null)
            {
                h.Victim = (string)m.BodyName.Invoke(null, new object[] { victim });
                h.VictimBody = Short(victim.name);
            }
            var a = m.Attacker.GetValue(report) as GameObject;
            if (a != null)
            {
                h.Attacker = (string)m.BodyName.Invoke(null, new object[] { a });
                h.AttackerBody = Short(a.name);
                // The hit counts as self-inflicted when the attacker object is the victim's own
                // body object.
                h.Self = victim != null && a == victim;
            }
            var ab = m.AttackerBody.GetValue(report) as Component;
            if (ab != null)
            {
                h.AttackerTeam = m.AttackerTeam.GetValue(report)?.ToString();
                h.AttackerDamage = (float)m.BodyDamage.GetValue(ab, null);
                // Wrapped separately: if the Umbra item's handling ever moves, the line loses one
                // fact and keeps the rest, rather than losing the line.
                try
                {
                    var inventory = m.Inventory.GetValue(ab, null) as UnityEngine.Object;
                    var umbra = m.UmbraItem.GetValue(null) as UnityEngine.Object;
                    // A failure here only leaves Umbra false, as the comment above explains.
                    h.Umbra = inventory != null && umbra != null && (int)m.ItemCount.Invoke(inventory, new object[] { umbra }) > 0;
                }
                catch { }
            }
            var owner = m.OwnerMaster.GetValue(report) as UnityEngine.Object;
            if (owner != null) h.Owner = (string)m.MasterName.Invoke(null, new object[] { owner });
            string dot = m.DotType.GetValue(report)?.ToString();
            // A damage-over-time type of "None" is left out.
            if (dot != null && dot != "None") h.Dot = dot;

            if (h.Info != null)
            {
                var inflictor = m.Inflictor.GetValue(h.Info) as GameObject;
                if (inflictor != null) h.Inflictor = Short(inflictor.name);
                h.Raw = (float)m.Damage.GetValue(h.Info);
                h.Crit = (bool)m.Crit.GetValue(h.Info);
                h.ProcCoefficient = (float)m.ProcCoefficient.GetValue(h.Info);
                // The parentheses around the proc mask's text are trimmed; an empty result prints
                // "none".
                h.Procs = (m.Procs.GetValue(h.Info)?.ToString() ?? "").Trim('(', ')');
                object combo = m.DamageType.GetValue(h.Info);
                h.DamageType = m.TypeBase.GetValue(combo)?.ToString();
                string extended = m.TypeExtended.GetValue(combo)?.ToString();
                // The extended type is appended only when it names something beyond "Generic" or
                // 0.
                if (!string.IsNullOrEmpty(extended) && extended != "Generic" && extended != "0")
                    h.DamageType += " + " + extended;
                h.Source = m.TypeSource.GetValue(combo)?.ToString();
                if (vb != null)
                    h.Distance = ((Vector3)m.Position.GetValue(h.Info) - (Vector3)m.CorePosition.GetValue(vb, null)).magnitude;
            }
            return h;
        }

        // What a run begins with: nothing carried over from the last one.
        internal static void ResetRun() { seen.Clear(); lines = 0; capSaid = false; lastInfo = null; }

        // Back to the startup state, for tests.
        internal static void ResetForTest()
        {
            ResetRun();
            Running = false;
            broken = false;
            failures = 0;
            filterType = null;
            filter = null;
            members = null;
            Where = () => "in test (stage 1 t=0:00)";
            Path = DefaultPath;
            Light = DefaultLight;
            Full = DefaultFull;
        }
    }
}
