/*
 * Caps how many hostile enemies are alive at once. It patches the game's summon routine and its
 * direct body spawn, found by reflection when the first run starts. PerformPrefix refuses a
 * hostile summon once the Monster, Lunar and Void teams together hold Cap members, except for boss
 * characters, scripted encounters found on the call stack, and callers that keep retrying from
 * inside themselves. SpawnBodyPrefix destroys two kinds of death-spawned masters instead of giving
 * them bodies. A fixed-update handler samples the count, records the peak and warns as it climbs,
 * and each stage start or run end writes one summary line and clears the per-stage tallies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CompatShield
{
    public static class HardEnemyCap
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

        /// <summary>
        /// How many entries Top lists; with 5, only the five highest counts reach a log line.
        /// </summary>
        internal const int TopNames = 5;
        /// <summary>
        /// Only every eighth ordinary stopped summon has its stack read, because reading frames
        /// costs more than counting. With stopped at 0, 8, 16 and so on, the caller is read.
        /// </summary>
        internal const int CallerSample = 8;

        // Counting walks every enemy on the hostile teams, so it runs once every this many fixed ticks.
        const int TicksPerCheck = 60;

        /// <summary>
        /// PerformPrefix, SpawnBodyPrefix and CheckNow read Cap on every call, so a later Apply
        /// with a new value changes the live limit even though it does not patch again.
        /// </summary>
        internal static int Cap;   // 0 while disabled

        // Counts for the current stage, cleared when the stage line is written.
        static int stopped, peak;
        /// <summary>
        /// Fixed ticks since the last count; when it reaches TicksPerCheck, OnTick resets it.
        /// </summary>
        static int ticks;
        /// <summary>
        /// Starts at 0, so the first warning comes as soon as the count reaches Cap. After that it
        /// holds twice the count last reported.
        /// </summary>
        static int nextReport;     // alive count at which the next warning is written
        /// <summary>
        /// State for AskingAgainInsideItself: the frame number and stack depth of the previous
        /// refused retry, and how many deeper retries in that same frame have come in a row.
        /// </summary>
        static int lastFrame, lastDepth, nested;
        /// <summary>
        /// The master that SpawnBodyPrefix last handed to Destroy. Unity destroys objects at the
        /// end of the frame, so a second spawn call on that master can still arrive.
        /// </summary>
        static object lastDestroyed;
        /// <summary>
        /// patched makes OnRunStart act once; warned keeps WarnOnce to a single log line for the
        /// whole session, since Clear does not reset it.
        /// </summary>
        static bool patched, warned;

        static Harmony patcher;
        static Assembly game;
        /// <summary>
        /// Closures built by Reader in Bind, each reading one field or property of the game's
        /// objects.
        /// </summary>
        static Func<object, object> ignoreRead, teamOverrideRead, summonerRead, prefabRead;
        static Func<object, object> bodyPrefabRead, masterTeamRead, championRead;
        static Type masterType, bodyType;
        static MethodInfo objectTeam, teamMembers;
        static PropertyInfo hostRead;
        /// <summary>
        /// Boxed TeamIndex values parsed from HostileTeams in Bind. CountAlive and NamesAlive pass
        /// these to GetTeamMembers.
        /// </summary>
        static object[] hostileValues;

        /// <summary>
        /// Team names compared as strings, both when parsing hostileValues and when checking a
        /// summon's or master's team by ToString.
        /// </summary>
        static readonly string[] HostileTeams = new[] { "Monster", "Lunar", "Void" };

        // Per-stage tallies for the stage line.
        static readonly Dictionary<string, int> stoppedPrefabs = new Dictionary<string, int>();
        /// <summary>
        /// Keyed by the name CallerOf returns; only sampled or unlicensed limit-ignoring summons
        /// reach it.
        /// </summary>
        static readonly Dictionary<string, int> stoppedCallers = new Dictionary<string, int>();
        /// <summary>
        /// Keyed by the reason a summon passed the cap, such as "boss characters" or a
        /// ScriptedMarkers entry.
        /// </summary>
        static readonly Dictionary<string, int> letThrough   = new Dictionary<string, int>();

        /// <summary>
        /// Sets the limit, then waits for a run start, because the patching needs the game's run to
        /// exist.
        /// </summary>
        public static void Apply(Harmony h, Assembly ror2, int cap)
        {
            // Cap is set before the guard, so a repeat call still changes the limit.
            Cap = cap;
            // A cap of zero or less leaves the cap off. A set patcher means a handler is already
            // subscribed, so nothing is subscribed twice.
            if (cap <= 0 || patcher != null) return;
            try
            {
                patcher = h;
                game = ror2;
                var e = ror2.GetType("RoR2.Run")?.GetEvent("onRunStartGlobal", BindingFlags.Public | BindingFlags.Static);
                if (e == null) throw new MissingMemberException("RoR2.Run.onRunStartGlobal not found");
                // The handler is bound to the static event as a plain delegate, so this class
                // needs no compile-time reference to RoR2.
                e.AddEventHandler(null, Delegate.CreateDelegate(e.EventHandlerType, typeof(HardEnemyCap).GetMethod(nameof(OnRunStart), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            catch (Exception ex)
            {
                CompatShieldPatcher.Log.LogWarning("Enemy cap: can't watch run starts, not applied: " + ex.Message);
            }
        }

        static void OnRunStart(object run)
        {
            if (patched) return;
            // Set before the try, so a failure is logged once and not retried on every later run
            // start.
            patched = true;             // the patch is made once per session
            try
            {
                // Bind runs first: a missing type throws from Need before the GetMethod calls on
                // it.
                Bind(game);
                var perform = game.GetType("RoR2.MasterSummon").GetMethod("Perform", Any);
                if (perform == null) throw new MissingMethodException("RoR2.MasterSummon.Perform not found");
                patcher.Patch(perform, prefix: new HarmonyMethod(typeof(HardEnemyCap).GetMethod(nameof(PerformPrefix), Any)));
                // A separate try inside keeps the summon cap in place even when the direct-spawn
                // patch fails.
                PatchDirectSpawns();
                Subscribe("RoR2.RoR2Application", "onFixedUpdate", nameof(OnTick));
                Subscribe("RoR2.Stage", "onStageStartGlobal", nameof(OnStageEdge));
                // Both events end the stage tally: the handler ignores its argument, which is a
                // Stage for one and a Run for the other.
                Subscribe("RoR2.Run", "onRunDestroyGlobal", nameof(OnStageEdge));
                CompatShieldPatcher.Log.LogInfo("Enemy cap: at most " + Cap + " enemies alive at once, summons that ignore the team limit included; "
                                              + "boss characters and scripted boss parts still spawn");
            }
            catch (Exception ex)
            {
                CompatShieldPatcher.Log.LogWarning("Enemy cap: can't patch the summon code, not applied: " + ex.Message);
            }
        }

        // Void Infestors and urchins are spawned straight from their master, outside MasterSummon.Perform.
        static void PatchDirectSpawns()
        {
            try
            {
                // masterType comes from Bind, which must have run first.
                var spawn = masterType.GetMethod("SpawnBodyHere", Any);
                if (spawn == null) throw new MissingMethodException("RoR2.CharacterMaster.SpawnBodyHere not found");
                patcher.Patch(spawn, prefix: new HarmonyMethod(typeof(HardEnemyCap).GetMethod(nameof(SpawnBodyPrefix), Any)));
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogWarning("Enemy cap: Void Infestors and urchins from elite deaths aren't covered: " + e.Message);
            }
        }

        static void Subscribe(string type, string name, string handler)
        {
            try
            {
                // A missing event costs only log lines, not the cap, so it warns and returns
                // instead of throwing.
                var e = game.GetType(type)?.GetEvent(name, BindingFlags.Public | BindingFlags.Static);
                if (e == null) { CompatShieldPatcher.Log.LogWarning("Enemy cap: " + type + "." + name + " not found, some log lines won't appear"); return; }
                e.AddEventHandler(null, Delegate.CreateDelegate(e.EventHandlerType, typeof(HardEnemyCap).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Static)));
            }
            catch (Exception e) { CompatShieldPatcher.Log.LogWarning("Enemy cap: can't watch " + type + "." + name + ", some log lines won't appear: " + e.Message); }
        }

        // Resolves the game's types and members once; a missing one throws and the cap is not applied.
        internal static void Bind(Assembly ror2)
        {
            // Every Need and Reader call throws on a missing name, so a partial bind leaves
            // OnRunStart's catch to report that the cap was not applied.
            var summon     = Need(ror2, "RoR2.MasterSummon");
            masterType     = Need(ror2, "RoR2.CharacterMaster");
            bodyType       = Need(ror2, "RoR2.CharacterBody");
            var teamType   = Need(ror2, "RoR2.TeamComponent");
            var teamEnum   = Need(ror2, "RoR2.TeamIndex");
            ignoreRead      = Reader(summon, "ignoreTeamMemberLimit");
            teamOverrideRead = Reader(summon, "teamIndexOverride");
            summonerRead    = Reader(summon, "summonerBodyObject");
            prefabRead      = Reader(summon, "masterPrefab");
            bodyPrefabRead  = Reader(masterType, "bodyPrefab");
            masterTeamRead  = Reader(masterType, "teamIndex");
            championRead    = Reader(bodyType, "isChampion");
            objectTeam = teamType.GetMethod("GetObjectTeam", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(GameObject) }, null)
                ?? throw new MissingMethodException("RoR2.TeamComponent.GetObjectTeam(GameObject) not found");
            teamMembers = teamType.GetMethod("GetTeamMembers", BindingFlags.Public | BindingFlags.Static, null, new[] { teamEnum }, null)
                ?? throw new MissingMethodException("RoR2.TeamComponent.GetTeamMembers(TeamIndex) not found");
            // Enum.Parse throws if the game drops one of the team names.
            hostileValues = HostileTeams.Select(n => Enum.Parse(teamEnum, n)).ToArray();
            // Looked up by assembly-qualified name. When the type or property is absent, hostRead
            // stays null and IsHost treats this process as the host.
            hostRead = Type.GetType("UnityEngine.Networking.NetworkServer, com.unity.multiplayer-hlapi.Runtime")?.GetProperty("active", BindingFlags.Public | BindingFlags.Static);
        }

        static Type Need(Assembly ror2, string name)
        {
            return ror2.GetType(name) ?? throw new MissingMemberException(name + " not found");
        }

        // Reads a field of that name, or a property when there is no field.
        static Func<object, object> Reader(Type type, string name)
        {
            // The field is tried first, so a field and a property of the same name resolve to the
            // field.
            var field = type.GetField(name, Any);
            if (field != null) return o => field.GetValue(o);
            var prop = type.GetProperty(name, Any);
            if (prop != null) return o => prop.GetValue(o, null);
            throw new MissingMemberException(type.FullName + "." + name + " not found");
        }

        // Stops a hostile summon once the cap is reached. Summons that ignore the team limit still go
        // through for boss characters, scripted encounters found on the stack, and callers that keep
        // asking again from inside themselves.
        internal static bool PerformPrefix(object __instance, ref object __result)
        {
            try
            {
                // Non-hostile summons and counts below the cap pass untouched. Example: with Cap
                // 40 and 39 alive, the summon goes ahead; at 40 it is checked.
                if (!SummonHostile(__instance) || Alive() < Cap) return true;
                // Stays null when no stack was read, and then Stop records no caller.
                List<MethodBase> frames = null;
                if (IgnoresLimit(__instance))
                {
                    // Boss characters are checked before the stack is read, since that check is
                    // cheaper.
                    if (SummonChampion(__instance)) { Bump(letThrough, "boss characters"); return true; }
                    frames = Frames();
                    var marker = ScriptedBy(frames);
                    if (marker != null)   { Bump(letThrough, marker); return true; }
                    // Runs only for limit-ignoring summons that matched no scripted marker.
                    // Frame() is the current frame number and frames.Count the stack depth.
                    if (AskingAgainInsideItself(frames.Count, Frame())) { Bump(letThrough, "summons that keep retrying when refused"); return true; }
                }
                else if (stopped % CallerSample == 0) // only a sample of ordinary summons has its caller read
                {
                    frames = Frames();
                }
                // The sample uses stopped before Stop increments it.
                Stop(PrefabName(__instance), frames == null ? null : CallerOf(frames));
                // Perform then returns null to its caller, as for a summon that found no place to
                // spawn.
                __result = null;
                // false skips the game's Perform; an exception above lands in the catch and lets
                // the summon through.
                return false;
            }
            catch (Exception e) { WarnOnce("a summon", e); return true; }
        }

        // True once the same frame has asked again from deeper in the stack MaxNestedRefusals times in a row.
        static bool AskingAgainInsideItself(int depth, int frame)
        {
            // The same frame and a deeper stack means the refused caller asked again from within
            // its own call.
            var deeper = frame == lastFrame && depth > lastDepth;
            lastFrame = frame;
            lastDepth = depth;
            // Any call from another frame, or not deeper, restarts the run at 0.
            nested = deeper ? nested + 1 : 0;
            if (nested < MaxNestedRefusals) return false;
            nested = 0;
            // With MaxNestedRefusals 3: the first call sets nested to 0, and deeper retries in the
            // same frame raise it to 1, 2, then 3. The fourth call is let through and the count
            // resets.
            return true;
        }

        internal const int MaxNestedRefusals = 3;

        // Void Infestors and urchins from elite deaths: past the cap their master is destroyed instead
        // of getting a body.
        internal static bool SpawnBodyPrefix(object __instance)
        {
            try
            {
                // A repeat call on the master already destroyed is skipped without counting it
                // twice.
                if (__instance == lastDestroyed) return false;      // the master already destroyed
                var name = Tidy(MasterName(__instance));
                // Only the two names in DirectDeathSpawns are capped here; every other master
                // spawns its body as normal.
                if (!DirectDeathSpawns.Contains(name) || !MasterHostile(__instance) || Alive() < Cap) return true;
                Stop(name, "game:death effects");
                lastDestroyed = __instance;
                // The master is destroyed, not just left without a body, so no bodiless master
                // stays behind.
                DestroyMaster(__instance);
                return false;
            }
            catch (Exception e) { WarnOnce("a body spawn", e); return true; }
        }

        // Names the first scripted encounter on the stack; a death handler found first means ordinary
        // death spawns.
        internal static string ScriptedBy(IEnumerable<MethodBase> frames)
        {
            // Frames run from innermost outward, so the nearest matching frame decides. A
            // death-handler frame nearer than any marker gives null.
            foreach (var m in frames)
            {
                if (m == null) continue;
                // Matching is by substring of "Type::Method", so a marker like
                // "EntityStates.Missions." covers every type in that namespace.
                var owner = (m.DeclaringType?.FullName) + "::" + m.Name;
                // Within one frame, markers are checked before death handlers.
                foreach (var marker in ScriptedMarkers) if (owner.Contains(marker)) return marker;
                foreach (var death in DeathFrames)      if (owner.Contains(death))  return null;
            }
            return null;
        }

        // Boss characters still spawn past the cap.
        static bool IsSummonChampion(object summon)
        {
            // Each link from the summon's master prefab down to the body component may be missing;
            // any gap counts as not a boss.
            var prefab = prefabRead(summon) as GameObject;
            if (prefab == null) return false;
            var master = prefab.GetComponent(masterType);
            if (master == null) return false;
            var body = bodyPrefabRead(master) as GameObject;
            if (body == null) return false;
            var comp = body.GetComponent(bodyType);
            return comp != null && (bool)championRead(comp);
        }

        static bool IsSummonHostile(object summon)
        {
            // A set teamIndexOverride wins. When it has no value it reads back as null, and the
            // summoner's team is used instead.
            var team = teamOverrideRead(summon);
            if (team == null)
            {
                var summoner = summonerRead(summon) as GameObject;
                // A summon with no override and no summoner is not counted as hostile, so it is
                // never capped.
                if (summoner == null) return false;
                team = objectTeam.Invoke(null, new object[] { summoner });
            }
            return Array.IndexOf(HostileTeams, team.ToString()) >= 0;
        }

        static List<MethodBase> ReadFrames()
        {
            // false skips file and line info; frame 0 is this method, so the list starts inside
            // the cap's own code.
            var stack = new System.Diagnostics.StackTrace(false).GetFrames();
            var methods = new List<MethodBase>(stack != null ? stack.Length : 0);
            if (stack != null)
                foreach (var frame in stack) methods.Add(frame.GetMethod());
            return methods;
        }

        static int CountAlive()
        {
            int count = 0;
            foreach (var team in hostileValues)
                count += ((ICollection)teamMembers.Invoke(null, new[] { team })).Count;
            return count;
        }

        static IEnumerable<string> NamesAlive()
        {
            var names = new List<string>();
            foreach (var team in hostileValues)
                foreach (var member in (IEnumerable)teamMembers.Invoke(null, new[] { team }))
                    names.Add((member as UnityEngine.Object)?.name);
            return names;
        }

        static void Stop(string prefab, string caller)
        {
            // stopped also drives the CallerSample cadence in PerformPrefix.
            stopped++;
            Bump(stoppedPrefabs, prefab);
            if (caller != null) Bump(stoppedCallers, caller);
        }

        static void Bump(Dictionary<string, int> counts, string key)
        {
            // A missing key leaves count at 0, so the first Bump stores 1.
            counts.TryGetValue(key, out var count);
            counts[key] = count + 1;
        }

        static void WarnOnce(string what, Exception e)
        {
            if (warned) return;
            warned = true;
            CompatShieldPatcher.Log.LogWarning("Enemy cap: " + what + " couldn't be checked, so it went ahead (shown once): " + e.Message);
        }

        static string Tidy(string name)
        {
            // Removes Unity's clone suffix so instances group under their prefab name:
            // "VoidInfestorMaster(Clone)" becomes "VoidInfestorMaster".
            return (name ?? "?").Replace("(Clone)", "");
        }

        internal static string CallerOf(IEnumerable<MethodBase> frames)
        {
            // Drops null frames and the shared spawn plumbing so the caller named is the code that
            // asked for the summon. Frames that LagTracer.IsWrapperFrame accepts are kept even
            // when their type is plumbing.
            return LagTracer.DirtySource(frames.Where(m => m != null && (LagTracer.IsWrapperFrame(m) || !SpawnPlumbing.Contains(m.DeclaringType?.FullName ?? ""))), null);
        }

        static void OnTick()
        {
            // Counting runs only on every 60th fixed tick.
            if (++ticks < TicksPerCheck) return;
            ticks = 0;
            try { CheckNow(); }
            catch (Exception e) { WarnOnce("the once-a-second count", e); }
        }

        // On the host, records the peak and warns with the most common names once the count reaches the
        // cap, again each time it has doubled since the last warning.
        internal static void CheckNow()
        {
            // Only the host's team lists are counted; the summon prefixes themselves do not check
            // this.
            if (!IsHost()) return;
            var alive = Alive();
            if (alive > peak) peak = alive;
            // Example with Cap 40: at 40 a warning is written and nextReport becomes 80; 60 stays
            // silent; 80 warns again and sets 160.
            if (alive < Cap || alive < nextReport) return;
            nextReport = alive * 2;
            var names = new Dictionary<string, int>();
            foreach (var name in AliveNames()) Bump(names, Tidy(name));
            CompatShieldPatcher.Log.LogWarning(string.Format("Enemy cap: {0} enemies alive in {1} (cap {2}). Most: {3}", alive, Scene(), Cap, Top(names)));
        }

        static string Top(Dictionary<string, int> counts)
        {
            // Highest count first, ties by ordinal name. For example, {B:3, A:3, C:1} gives "A 3,
            // B 3, C 1".
            return string.Join(", ", counts.OrderByDescending(kv => kv.Value)
                                           .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                                           .Take(TopNames)
                                           .Select(kv => string.Format("{0} {1}", kv.Key, kv.Value)));
        }

        static void OnStageEdge(object source)
        {
            try { EndStage(); }
            catch (Exception e) { CompatShieldPatcher.Log.LogWarning("Enemy cap: couldn't write the stage line: " + e.Message); }
        }

        internal static void EndStage()
        {
            // The line is built before Clear, so it reports the stage just ended.
            var line = Summary();
            Clear();
            if (line != null) CompatShieldPatcher.Log.LogInfo(line);
        }

        internal static string Summary()
        {
            // No line for a stage that stayed under the cap and stopped or let through nothing. A
            // peak exactly at Cap still writes one.
            if (stopped == 0 && peak < Cap && letThrough.Count == 0) return null;
            var line = string.Format("Enemy cap: last stage stopped {0} spawn(s), most alive at once {1} (cap {2})", stopped, peak, Cap);
            if (stoppedPrefabs.Count > 0) line += "; stopped: " + Top(stoppedPrefabs);
            if (stoppedCallers.Count > 0) line += "; asked for by: " + Top(stoppedCallers);
            if (letThrough.Count > 0) line += "; let through: " + Top(letThrough);
            // Example with Cap 40: a peak of 45 with nothing stopped or let through means those
            // enemies never passed the patched routes.
            if (stopped == 0 && letThrough.Count == 0 && peak > Cap)
                line += "; nothing was stopped, so these came by a route the cap doesn't cover";
            return line;
        }

        static void Clear()
        {
            // ticks and nextReport reset too, so each stage starts a fresh check cycle and warns
            // again at Cap.
            stopped = peak = ticks = nextReport = lastFrame = lastDepth = nested = 0;
            lastDestroyed = null;
            stoppedPrefabs.Clear();
            stoppedCallers.Clear();
            letThrough.Clear();
        }

        internal static void ResetForTest(int cap)
        {
            Cap = cap;
            warned = false;
            Clear();
        }

        // Class names of the game's scripted encounters whose summons are let through.
        internal static readonly string[] ScriptedMarkers = new[]
        {
            "ScriptedCombatEncounter", "EntityStates.BrotherMonster", "EntityStates.Missions.", "EntityStates.SolusAmalgamator", "SolusWing",
            "EntityStates.Totem", "ProvidenceController", "WeakPointChildSpawner", "VultureFightOverride", "CompulsionQuests", "DoppelgangerInvasionManager",
            "HandleConstructTurret", "EngiUtilitySpeedispenser", "GummyCloneProjectile", "GenericNemesisEvent"
        };

        // Death handlers: a summon made from these is an ordinary death spawn, not a scripted one.
        internal static readonly string[] DeathFrames = new[] { "RoR2.GlobalEventManager", "RoR2.HealthComponent" };

        // Spawn code shared by every summon, skipped when naming the caller.
        internal static readonly HashSet<string> SpawnPlumbing = new HashSet<string>
        {
            "RoR2.MasterSummon", "RoR2.CharacterSpawnCard", "RoR2.MasterCopySpawnCard", "RoR2.SpawnCard", "RoR2.DirectorCore"
        };

        /// <summary>
        /// Compared after Tidy, so clone suffixes do not stop a match.
        /// </summary>
        internal static readonly HashSet<string> DirectDeathSpawns = new HashSet<string> { "VoidInfestorMaster", "UrchinTurretMaster" };

        /// <summary>
        /// Frame number used by AskingAgainInsideItself to tell one burst of retries from the next.
        /// </summary>
        internal static System.Func<int> Frame = () => UnityEngine.Time.frameCount;

        // Calls into the game, replaceable so tests can run without it.
        internal static System.Func<int> Alive = CountAlive;
        /// <summary>
        /// The delegates below are replaceable, so the logic can be exercised without the game;
        /// PerformPrefix and SpawnBodyPrefix call only through them.
        /// </summary>
        internal static System.Func<IEnumerable<string>> AliveNames = NamesAlive;
        internal static System.Func<string> Scene = () => SceneManager.GetActiveScene().name;
        internal static System.Func<object, bool> IgnoresLimit = s => (bool)ignoreRead(s);
        internal static System.Func<object, bool> SummonHostile = IsSummonHostile;
        internal static System.Func<object, bool> SummonChampion = IsSummonChampion;
        /// <summary>
        /// A summon with no prefab name is tallied as "?".
        /// </summary>
        internal static System.Func<object, string> PrefabName = s => ((prefabRead(s) as UnityEngine.Object)?.name) ?? "?";
        internal static System.Func<List<MethodBase>> Frames = ReadFrames;
        internal static System.Func<object, string> MasterName = m => (m as Component)?.gameObject.name ?? "";
        /// <summary>
        /// A null team gives a null string, which matches no hostile name.
        /// </summary>
        internal static System.Func<object, bool> MasterHostile = m => Array.IndexOf(HostileTeams, masterTeamRead(m)?.ToString()) >= 0;
        internal static System.Action<object> DestroyMaster = m => { UnityEngine.Object.Destroy(((Component)m).gameObject); };
        /// <summary>
        /// With no NetworkServer found, every process is treated as the host.
        /// </summary>
        internal static System.Func<bool> IsHost = () => hostRead == null || (bool)hostRead.GetValue(null, null);
    }
}
