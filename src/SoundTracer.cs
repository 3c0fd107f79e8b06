/*
 * Records AkSoundEngine.PostEvent calls through Harmony postfixes on the overloads whose first
 * argument is a string or uint event and whose second is a GameObject. It keeps the last 40 events
 * in recent and one Entry per object and Play_ event in plays, all under the sync lock. Stop_
 * events and prunes remove entries. A run end only sets a due time, and the next PostEvent call
 * after it reaches Tick, which reports or just prunes. With the guard on, a prefix on
 * UnregisterDelayed hands the object's instance id to OnObjectGone, which stops its loops through
 * a reflected StopPlayingID.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace CompatShield
{
    // Diagnostic: names the loop sounds that run ends have left on destroyed objects.
    //
    // Report-only by default: every start of a wwise event goes through AkSoundEngine.PostEvent,
    // so that method is watched, in its overloads for string and uint events. The id-to-name
    // lookup is filled from SoundbanksInfo.xml in StreamingAssets by a background thread, and
    // until then the id is shown as is.
    //
    // A sound that plays on its own emitter goes by the emitter's name, and a sound started with
    // null has no object and says so. Shortly after each run end it lists the loop-type sounds
    // whose objects are gone and the sounds started around the moment of the end. StopAll() calls
    // are logged with their callers, since stops don't show up otherwise.
    //
    // The guard additionally stops a loop whose emitter is being destroyed: when
    // HG.AkGameObjManager.UnregisterDelayed is called for an object, the loops still tied to it
    // are stopped by their wwise playing id.
    public static class SoundTracer
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

        /// <summary>
        /// Guards plays, recent, guardLogged and GuardStopped, which the PostEvent postfix, the
        /// unregister prefix, the run handlers and Tick all touch.
        /// </summary>
        private static readonly object sync = new object();
        /// <summary>
        /// Keyed by "instanceId:eventName" and holding only Play_ events. Entries leave on a
        /// matching Stop_, when a prune finds their target gone, or when the guard stops their
        /// object.
        /// </summary>
        private static readonly Dictionary<string, Entry> plays = new Dictionary<string, Entry>();
        /// <summary>
        /// Every named event, Play_ or not, in call order and capped at 40 by dropping the oldest;
        /// Dump reads it for the sounds near the run end.
        /// </summary>
        private static readonly List<Entry> recent = new List<Entry>();
        /// <summary>
        /// Only ever replaced as a whole, by the background loader or SetNames; PostEventPostfix
        /// only reads it.
        /// </summary>
        private static Dictionary<uint, string> idToName = new Dictionary<uint, string>();

        /// <summary>
        /// A target counts as gone when it is not a Unity object, null included, or when Unity's
        /// overloaded == reports it destroyed.
        /// </summary>
        internal static Func<object, bool> IsGone = o => !(o is UnityEngine.Object u) || u == null;
        /// <summary>
        /// Unscaled time, so pausing or a changed time scale doesn't stretch the 2.5 s dump delay
        /// or the 3 s window in Dump.
        /// </summary>
        internal static Func<float> Now = () => Time.unscaledTime;
        /// <summary>
        /// Set by ApplyGuard to call StopPlayingID(id, 250). While it is null, OnObjectGone still
        /// removes matching entries but stops nothing.
        /// </summary>
        internal static Action<uint> StopPlaying;
        internal static bool Report = true;
        internal static bool Guard;
        /// <summary>
        /// Running total of stop calls that returned without throwing.
        /// </summary>
        internal static int GuardStopped;
        /// <summary>
        /// Names the guard has logged. The Count &lt; 8 check means at most 8 names are ever
        /// stored, so guard logging ends after 8 distinct sounds.
        /// </summary>
        private static readonly HashSet<string> guardLogged = new HashSet<string>();
        /// <summary>
        /// Counts every StopAll call, but only the first three are logged.
        /// </summary>
        private static int stopAllCalls;
        /// <summary>
        /// -1 until a run end is seen; Dump measures every time it prints from this value.
        /// </summary>
        private static float runEndTime = -1f;
        /// <summary>
        /// -1 means no dump is pending; OnRunDestroy sets it and Tick clears it.
        /// </summary>
        private static float dumpAt = -1f;
        /// <summary>
        /// Keeps the run handlers from being added twice if Apply runs again.
        /// </summary>
        private static bool runHooked;

        internal static int Tracked { get { return plays.Count; } }

        /// <summary>
        /// Any exception is logged and ends the rest of setup, so patches already installed stay
        /// while later steps such as the run hooks or the guard are skipped.
        /// </summary>
        public static void Apply(Harmony h, bool report, bool guard)
        {
            Report = report;
            Guard = guard;
            try
            {
                // Type.GetType without throwOnError returns null when the type or its assembly is
                // missing, which the check below handles.
                Type ak = Type.GetType("AkSoundEngine, AK.Wwise.Unity.API");
                if (ak == null)
                {
                    CompatShieldPatcher.Log.LogWarning("Sound tracer: AkSoundEngine not found, not applied");
                    return;
                }
                int hooked = 0;
                foreach (MethodInfo m in ak.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    ParameterInfo[] ps = m.GetParameters();
                    if (m.Name != "PostEvent")
                    {
                        continue;
                    }
                    // Only overloads with the event first and a GameObject second are patched,
                    // because PostEventPostfix reads exactly those two argument slots.
                    if (ps.Length >= 2 && ps[1].ParameterType == typeof(GameObject)
                        && (ps[0].ParameterType == typeof(string) || ps[0].ParameterType == typeof(uint)))
                    {
                        h.Patch(m, postfix: M("PostEventPostfix"));
                        hooked++;
                    }
                }
                // Only the parameterless StopAll is patched; its postfix just logs the caller.
                foreach (MethodInfo m in ak.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    if (m.Name == "StopAll" && m.GetParameters().Length == 0)
                    {
                        h.Patch(m, postfix: M("StopAllPostfix"));
                    }
                }
                string xmlPath = SoundbanksXmlPath();
                if (xmlPath != null)
                {
                    // The table is built on a pool thread so Apply doesn't wait on the file read.
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        Dictionary<uint, string> built = BuildNameTable(xmlPath);
                        // A null result, from a missing file or a failed parse, keeps the current
                        // table.
                        if (built != null)
                        {
                            idToName = built;
                        }
                    });
                }
                // Run hooks go in even with reporting off, because the dump timer also drives the
                // hard prune that Tick falls back to.
                HookRun();
                if (report)
                {
                    CompatShieldPatcher.Log.LogInfo("Sound tracer: watching " + hooked + " PostEvent overloads; at each run end it names loop sounds left on objects that are gone");
                }
                if (guard)
                {
                    ApplyGuard(h, ak);
                }
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogError("Sound tracer failed to apply: " + e);
            }
        }

        /// <summary>
        /// Both members are looked up by exact signature. If either is missing, Guard is turned off
        /// so UnregisterPrefix returns at once.
        /// </summary>
        private static void ApplyGuard(Harmony h, Type ak)
        {
            try
            {
                MethodInfo stop = ak.GetMethod("StopPlayingID", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(uint), typeof(int) }, null);
                Type agm = Type.GetType("HG.AkGameObjManager, HGUnityUtils");
                MethodInfo unregister = agm?.GetMethod("UnregisterDelayed", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(GameObject) }, null);
                if (stop == null || unregister == null)
                {
                    Guard = false;
                    CompatShieldPatcher.Log.LogWarning("Orphan loop guard: AkSoundEngine.StopPlayingID(uint, int) or HG.AkGameObjManager.UnregisterDelayed(GameObject) not found (game updated?), not applied");
                    return;
                }
                // Invoke boxes the uint id and the int 250 to match StopPlayingID(uint, int).
                StopPlaying = id => stop.Invoke(null, new object[] { id, 250 });
                // A prefix runs before UnregisterDelayed's own body, while the object can still be
                // read.
                h.Patch(unregister, prefix: M("UnregisterPrefix"));
                CompatShieldPatcher.Log.LogInfo("Orphan loop guard: a looping sound whose object is destroyed before it was stopped (a flamethrower mid-attack when the run ends) now stops with its object instead of playing on into the lobby");
            }
            catch (Exception e)
            {
                Guard = false;
                CompatShieldPatcher.Log.LogError("Orphan loop guard failed to apply: " + e);
            }
        }

        /// <summary>
        /// The catch keeps any failure in the guard from propagating into the game's unregister
        /// call.
        /// </summary>
        private static void UnregisterPrefix(GameObject gameObject)
        {
            try
            {
                if (!Guard || gameObject == null)
                {
                    return;
                }
                OnObjectGone(gameObject.GetInstanceID(), gameObject.name);
            }
            catch
            {
            }
        }

        // A delayed unregister is coming for this object: stops the loops still tied to it.
        internal static int OnObjectGone(int instanceId, string objectName)
        {
            int stopped = 0;
            // Names are gathered under the lock and logged only after it is released.
            List<string> stoppedNames = new List<string>();
            lock (sync)
            {
                // Only what the object itself was doing counts: the unregister that the guard is
                // catching is about this one object.
                List<string> gone = new List<string>();
                foreach (KeyValuePair<string, Entry> kv in plays)
                {
                    Entry e = kv.Value;
                    // Matching entries are removed even when they have no playing id or the stop
                    // throws; only calls that returned normally are counted and logged.
                    if (e.instanceId == instanceId && IsLoopName(e.name))
                    {
                        gone.Add(kv.Key);
                        if (e.playingId != 0)
                        {
                            if (StopPlaying != null)
                            {
                                try { StopPlaying(e.playingId); stopped++; } catch { continue; }
                                // HashSet.Add returns false for a name already logged, so each
                                // sound is announced at most once.
                                if (guardLogged.Count < 8 && guardLogged.Add(e.name))
                                {
                                    stoppedNames.Add(e.name);
                                }
                            }
                        }
                    }
                }
                // Removal waits until after the loop because changing a Dictionary while
                // enumerating it throws.
                foreach (string key in gone)
                {
                    plays.Remove(key);
                }
                // Only confirmed stops count.
                GuardStopped += stopped;
            }
            foreach (string n in stoppedNames)
            {
                CompatShieldPatcher.Log.LogInfo("Orphan loop guard: stopped " + n + ", which '" + objectName + "' left playing as it was destroyed (shown once per sound)");
            }
            return stopped;
        }

        private static HarmonyMethod M(string name)
        {
            // Handlers are private static, hence the NonPublic lookup.
            return new HarmonyMethod(typeof(SoundTracer).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));
        }

        // The Managed folder sits in the game's data folder, beside StreamingAssets.
        internal static string SoundbanksXmlPath()
        {
            try
            {
                string gameFolder = Path.GetDirectoryName(BepInEx.Paths.ManagedPath);
                // For example, a ManagedPath of Game_Data/Managed gives Game_Data, then
                // Game_Data/StreamingAssets/Audio/GeneratedSoundBanks/Windows/SoundbanksInfo.xml.
                return gameFolder == null ? null : Path.Combine(gameFolder, "StreamingAssets", "Audio", "GeneratedSoundBanks", "Windows", "SoundbanksInfo.xml");
            }
            catch { return null; }
        }

        /// <summary>
        /// Scans the raw text with a regex rather than an XML parser, so only Event tags whose Id
        /// attribute comes right before Name are matched. A later duplicate id overwrites an
        /// earlier one. Any error, including an id beyond uint range, makes uint.Parse throw and
        /// returns null.
        /// </summary>
        internal static Dictionary<uint, string> BuildNameTable(string xmlPath)
        {
            try
            {
                if (!File.Exists(xmlPath))
                {
                    return null;
                }
                Dictionary<uint, string> t = new Dictionary<uint, string>();
                Regex rx = new Regex("<Event Id=\"(\\d+)\" Name=\"([^\"]+)\"");
                foreach (Match m in rx.Matches(File.ReadAllText(xmlPath)))
                {
                    t[uint.Parse(m.Groups[1].Value)] = m.Groups[2].Value;
                }
                return t;
            }
            catch
            {
                return null;
            }
        }

        // The run events are looked up by name because a game update may rename one of them.
        private static void HookRun()
        {
            // runHooked is set before the try, so a failed hook is not attempted again.
            if (runHooked)
            {
                return;
            }
            runHooked = true;
            try
            {
                Type run = Type.GetType("RoR2.Run, RoR2");
                // If the first event is missing, Hook throws and the second handler is never
                // added; the single warning covers both.
                Hook(run, "onRunDestroyGlobal", "OnRunDestroy");
                Hook(run, "onRunStartGlobal", "OnRunStart");
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogWarning("Sound tracer: can't watch run ends, so it logs nothing: " + e.Message);
            }
        }

        private static void Hook(Type type, string eventName, string handler)
        {
            EventInfo ev = type == null ? null : type.GetEvent(eventName, BindingFlags.Public | BindingFlags.Static);
            if (ev == null)
            {
                throw new MissingMemberException("RoR2.Run." + eventName + " not found");
            }
            // The events are static, so the handler is added with a null target. CreateDelegate
            // throws if the handler doesn't fit the event's delegate type, and HookRun catches
            // that.
            ev.AddEventHandler(null, Delegate.CreateDelegate(ev.EventHandlerType, typeof(SoundTracer).GetMethod(handler, BindingFlags.Static | BindingFlags.NonPublic)));
        }

        /// <summary>
        /// __args holds the call's arguments in order, and __result is the playing id PostEvent
        /// returned.
        /// </summary>
        private static void PostEventPostfix(object[] __args, uint __result)
        {
            try
            {
                // Tick runs before the argument checks, so any watched PostEvent call can fire a
                // pending dump, even one that records nothing.
                Tick(Now());
                if (__args == null || __args.Length < 2)
                {
                    return;
                }
                string name = __args[0] as string;
                if (name == null && __args[0] is uint id)
                {
                    // Unknown ids print as eight hex digits, e.g. id 255 becomes 0x000000ff.
                    name = idToName.TryGetValue(id, out string n) ? n : ("0x" + id.ToString("x8"));
                }
                GameObject emitter = __args[1] as GameObject;
                // A null emitter is recorded with instance id 0 and a null target, which IsGone
                // treats as gone.
                Record(name, emitter, emitter != null ? emitter.name : "(no object)", emitter != null ? emitter.GetInstanceID() : 0, __result);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Every named event goes into recent. Only Play_ and Stop_ names change plays, and the
        /// prefix test ignores case.
        /// </summary>
        internal static void Record(string name, object target, string objectName, int instanceId, uint playingId)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            float now = Now();
            lock (sync)
            {
                Entry e = new Entry { name = name, objectName = objectName, instanceId = instanceId, target = target, lastTime = now, count = 1, playingId = playingId };
                recent.Add(e);
                if (recent.Count > 40)
                {
                    recent.RemoveAt(0);
                }
                if (name.StartsWith("Play_", StringComparison.OrdinalIgnoreCase))
                {
                    // The key joins instance id and event name, so the same event on two objects
                    // makes two entries. A repeat on one object updates its own entry, not the
                    // one in recent. Every start without an object shares instance id 0.
                    string key = instanceId + ":" + name;
                    if (plays.TryGetValue(key, out Entry prev))
                    {
                        prev.lastTime = now;
                        prev.count++;
                        prev.target = target;
                        if (playingId != 0)
                        {
                            prev.playingId = playingId;
                        }
                    }
                    else
                    {
                        plays[key] = new Entry { name = name, objectName = objectName, instanceId = instanceId, target = target, lastTime = now, count = 1, playingId = playingId };
                    }
                    // Above 4000 entries a hard prune runs: gone targets go first, then the oldest
                    // by lastTime until 500 remain.
                    if (plays.Count > 4000)
                    {
                        Prune(true);
                    }
                }
                else if (name.StartsWith("Stop_", StringComparison.OrdinalIgnoreCase))
                {
                    // A Stop may name its loop without the suffix the Play carries, so a loop on the
                    // same object whose name starts with the Stop's base also counts as stopped.
                    string stop = name.Substring(5);
                    // Example: for Stop_Fire_Loop, stop is "Fire_Loop" and the last underscore is
                    // at 4, so stopBase is "Fire". It clears Play_Fire_Loop by exact match and
                    // Play_Fire_Loop_02 as a loop starting with "Fire_".
                    int underscore = stop.LastIndexOf('_');
                    // underscore > 0, so a name with no underscore or only a leading one uses the
                    // whole name as its base.
                    string stopBase = underscore > 0 ? stop.Substring(0, underscore) : stop;
                    List<string> cleared = new List<string>();
                    foreach (KeyValuePair<string, Entry> kv in plays)
                    {
                        Entry p = kv.Value;
                        if (p.instanceId != instanceId)
                        {
                            continue;
                        }
                        // Safe because plays only holds names that start with the five characters
                        // "Play_".
                        string played = p.name.Substring(5);
                        if (string.Equals(played, stop, StringComparison.OrdinalIgnoreCase)
                            || (IsLoopName(p.name) && played.StartsWith(stopBase + "_", StringComparison.OrdinalIgnoreCase)))
                        {
                            cleared.Add(kv.Key);
                        }
                    }
                    foreach (string key in cleared)
                    {
                        plays.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// "loop", "_LP" and "_LP_" match in any case, but "Idle" only as written: Play_Engine_lp
        /// matches, Play_idle does not.
        /// </summary>
        internal static bool IsLoopName(string name)
        {
            return name.IndexOf("loop", StringComparison.OrdinalIgnoreCase) >= 0
                || name.EndsWith("_LP", StringComparison.OrdinalIgnoreCase) || name.IndexOf("_LP_", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Idle", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Only stamps times, e.g. an end at 100.0 gives dumpAt 102.5. Nothing is written until a
        /// PostEvent call at or after that reaches Tick.
        /// </summary>
        private static void OnRunDestroy(object run)
        {
            runEndTime = Now();
            dumpAt = runEndTime + 2.5f;
        }

        private static void OnRunStart(object run)
        {
            try
            {
                int stale;
                lock (sync)
                {
                    // A soft prune drops only entries whose target is gone, so the count logged is
                    // what remains on live objects. The prune runs even with Report off.
                    Prune(false);
                    stale = plays.Count;
                }
                if (Report)
                {
                    CompatShieldPatcher.Log.LogInfo("Sound tracer: run start, " + stale + " started sound(s) from before this run still on live objects");
                }
            }
            catch
            {
            }
        }

        internal static void Tick(float now)
        {
            if (dumpAt < 0 || now < dumpAt)
            {
                return;
            }
            // Cleared before the dump, so a dump that throws is not retried on every later
            // PostEvent.
            dumpAt = -1f;
            try
            {
                if (Report)
                {
                    Dump();
                }
                else
                {
                    // With reporting off, the due dump becomes a hard prune only.
                    lock (sync) { Prune(true); }
                }
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogError("Sound tracer: dump failed: " + e);
            }
        }

        internal static List<string> Dump()
        {
            List<string> lines = new List<string>();
            lock (sync)
            {
                List<Entry> left = new List<Entry>();
                foreach (Entry e in plays.Values)
                {
                    // Loops whose target is still alive are not listed and stay tracked.
                    if (IsLoopName(e.name) && IsGone(e.target))
                    {
                        left.Add(e);
                    }
                }
                // Newest start first, and only the first 25 are printed.
                left.Sort((a, b) => b.lastTime.CompareTo(a.lastTime));
                lines.Add("Sound tracer: run ended; " + left.Count + " loop-type sound(s) were started on objects that are now gone and never got a Stop on that object" + (left.Count > 0 ? ":" : "."));
                foreach (Entry e in left.Take(25))
                {
                    lines.Add("  " + e.name + " on '" + e.objectName + "' (last started " + (runEndTime - e.lastTime).ToString("0.0") + " s before the run ended, " + e.count + "x)");
                }
                // The window has no upper bound, so it includes events from 3 s before the end up
                // to the dump. With an end at 100.0, a start at 99.2 prints as -0.8s. It is still
                // limited to the 40 events recent holds.
                List<Entry> around = recent.Where(r => r.lastTime >= runEndTime - 3).ToList();
                if (around.Count > 0)
                {
                    lines.Add("  last sounds around the run end: " + string.Join(", ", around.Select(r => r.name + "@'" + r.objectName + "'(" + (r.lastTime - runEndTime).ToString("+0.0;-0.0") + "s)")));
                }
                // The hard prune then drops the gone loops just reported.
                Prune(true);
            }
            // Lines are logged after the lock is released.
            foreach (string line in lines)
            {
                CompatShieldPatcher.Log.LogInfo(line);
            }
            return lines;
        }

        /// <summary>
        /// Every caller holds sync. Soft mode drops entries with gone targets. Hard mode also trims
        /// to the 500 most recent by lastTime, e.g. 620 live entries lose the 120 oldest.
        /// </summary>
        private static void Prune(bool hard)
        {
            foreach (string k in plays.Where(kv => IsGone(kv.Value.target)).Select(kv => kv.Key).ToList())
            {
                plays.Remove(k);
            }
            if (hard && plays.Count > 500)
            {
                foreach (string k in plays.OrderBy(kv => kv.Value.lastTime).Take(plays.Count - 500).Select(kv => kv.Key).ToList())
                {
                    plays.Remove(k);
                }
            }
        }

        private static void StopAllPostfix()
        {
            try
            {
                // Post-increment: the first three calls see 0, 1 and 2 and log; from the fourth
                // call on it returns.
                if (stopAllCalls++ >= 3)
                {
                    return;
                }
                // StackTrace(2) skips the two innermost frames. Up to four callers follow, nearest
                // first, as Type.Method joined by " <- ".
                CompatShieldPatcher.Log.LogInfo("Sound tracer: AkSoundEngine.StopAll() was called (shown 3x), from: " + string.Join(" <- ", new StackTrace(2, false).GetFrames().Take(4).Select(f => f.GetMethod()?.DeclaringType?.Name + "." + f.GetMethod()?.Name)));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears recorded state and any pending dump under the lock. Patches, flags, the StopAll
        /// counter and the name table stay as they are.
        /// </summary>
        internal static void ResetForTest()
        {
            lock (sync)
            {
                plays.Clear();
                recent.Clear();
                guardLogged.Clear();
                GuardStopped = 0;
                runEndTime = -1f;
                dumpAt = -1f;
            }
        }

        internal static void SetNames(Dictionary<uint, string> table)
        {
            // Null installs an empty table, so the lookup in PostEventPostfix always has a table.
            idToName = table ?? new Dictionary<uint, string>();
        }

        /// <summary>
        /// target is kept only for the IsGone test. instanceId and objectName are copied when
        /// recorded, so a report can still name an object after it is destroyed.
        /// </summary>
        internal class Entry
        {
            public string name;
            public string objectName;
            public int instanceId;
            public object target;
            public float lastTime;
            /// <summary>
            /// Starts at 1 and counts repeat Play_ starts of the same event on the same object.
            /// </summary>
            public int count;
            // The wwise playing id from that start (0 when none was returned).
            public uint playingId;
        }
    }
}
