/*
 * Keeps the mod's PlayerRespawnSystem component alive between runs and reuses it, instead of
 * letting the mod destroy it at every run end and add a new one at the next run start. Apply first
 * checks every type, member and IL pattern by reflection through Resolve. It then transpiles
 * Run_OnDestroy so its Object.Destroy(playerRespawnSystem) goes to KeepOrDestroy, and Run_Awake so
 * its AddComponent goes to ReuseOrAdd, with a prefix and postfix tracking whether that run claimed
 * the kept system. Static fields carry the state between these hooks: Kept holds the surviving
 * component and claimed marks whether the current Run_Awake took it. A reused system has its run
 * state reset by reflection, and it is rebuilt when the enabled controller types change. A
 * separate prefix re-registers the host's death-timer object with its client scene when that
 * object goes missing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CompatShield
{
    /// <summary>Stops PlayerRespawnSystem from churning its respawn hooks at every run boundary.</summary>
    public static class RespawnHookChurnFix
    {
        /// <summary>
        /// Covers instance and static members of any visibility; used for lookups into the mod's
        /// types.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

        /// <summary>
        /// The surviving system component, or null. KeepOrDestroy sets it at run end and ReuseOrAdd
        /// sets it when it builds a new one; AwakePostfix and the failure paths clear it.
        /// </summary>
        internal static object Kept;
        /// <summary>
        /// Cleared by AwakePrefix at each Run_Awake and by KeepOrDestroy at run end, and set only
        /// by ReuseOrAdd. AwakePostfix reads it to tell whether the run asked for a system at all.
        /// </summary>
        internal static bool claimed;
        /// <summary>
        /// Counts only: how often a kept system was reused, how often one was built, and how often
        /// a leftover was removed at an ignored run start.
        /// </summary>
        internal static int Reused;
        internal static int Built;
        internal static int DestroyedKept;
        /// <summary>
        /// Both are set by Resolve and read by the IL matchers, ReuseOrAdd and SameControllerSet.
        /// </summary>
        internal static Type systemType;
        internal static FieldInfo systemField;
        /// <summary>
        /// Set by the transpilers when they replace their instruction. Harmony runs a transpiler
        /// inside Patch, so Apply can check these flags right after each Patch call.
        /// </summary>
        internal static bool swappedAdd, swappedDestroy;
        /// <summary>
        /// Set only once both patches have stuck. Before that, RerunMiss stays silent and a miss is
        /// reported by Apply's exception instead.
        /// </summary>
        private static bool applied;
        /// <summary>
        /// Each flag limits its message to one log line per session.
        /// </summary>
        private static bool loggedKept, loggedReused, loggedKeepError, loggedReuseError, loggedRerunMiss;

        /// <summary>
        /// Patches Run_OnDestroy and then Run_Awake. If either swap fails, both are rolled back, so
        /// one is never left patched without the other.
        /// </summary>
        public static void Apply(Harmony h, Assembly mod)
        {
            try
            {
                // Resolve returns null when everything was found, otherwise the reason, and in
                // that case nothing is patched.
                var err = Resolve(mod, out var awake, out var destroy);
                if (err != null)
                {
                    CompatShieldPatcher.Log.LogWarning("Respawn hook churn fix: " + err + " (mod updated?), not applied");
                    return;
                }
                // Cleared so that flags left over from an earlier attempt cannot make a failed
                // swap look successful.
                swappedAdd = swappedDestroy = false;
                var destroyPatched = false;
                try
                {
                    // Run_OnDestroy goes first. If its swap fails, only it needs unpatching, and
                    // Run_Awake has not been touched yet.
                    h.Patch(destroy, transpiler: M(nameof(KeepTranspiler)));
                    if (!swappedDestroy) throw new InvalidOperationException("Run_OnDestroy's Object.Destroy(playerRespawnSystem) was not swapped");
                    destroyPatched = true;
                    // The prefix, transpiler and postfix go in together; AwakePostfix relies on
                    // AwakePrefix having reset claimed in the same call.
                    h.Patch(awake,
                        prefix: M(nameof(AwakePrefix)), postfix: M(nameof(AwakePostfix)),
                        transpiler: M(nameof(ReuseTranspiler)));
                    if (!swappedAdd) throw new InvalidOperationException("Run_Awake's AddComponent<PlayerRespawnSystem>() was not swapped");
                    applied = true;
                }
                catch
                {
                    // Passing h.Id removes only this Harmony instance's patches from the method.
                    // It is attempted even if Patch itself threw before finishing.
                    try { h.Unpatch(destroy, HarmonyPatchType.All, h.Id); }
                    catch (Exception e) { CompatShieldPatcher.Log.LogError("Respawn hook churn fix: unpatching Run_OnDestroy failed: " + e.Message); }
                    // Run_Awake can only have been patched once the Run_OnDestroy patch stuck.
                    if (destroyPatched)
                    {
                        try { h.Unpatch(awake, HarmonyPatchType.All, h.Id); }
                        catch (Exception e) { CompatShieldPatcher.Log.LogError("Respawn hook churn fix: unpatching Run_Awake failed: " + e.Message); }
                    }
                    // Rethrown so the outer catch logs the whole exception once.
                    throw;
                }
                CompatShieldPatcher.Log.LogInfo("PlayerRespawnSystem: its respawn hooks (35 in 2.2.0) are now kept between runs instead of removed at every run end and re-added at the next run start (the kind of churn that crashed the game); they come out only when a run in a game mode the mod ignores starts");
                // Runs only after the main patches succeed. A failure here is logged on its own
                // and leaves those patches in place.
                ApplyDeathTimerHeal(h, mod);
            }
            catch (Exception e) { CompatShieldPatcher.Log.LogError("Respawn hook churn fix failed to apply: " + e); }
        }

        /// <summary>
        /// Wraps one of this class's private static methods, looked up by name, for Harmony.
        /// </summary>
        private static HarmonyMethod M(string name)
        {
            return new HarmonyMethod(typeof(RespawnHookChurnFix).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static));
        }

        // --- The host's own death-timer self-heal ---
        // Before each UIDeathTimerController.CmdUpdateAllDeathTimers on a host, if the host's own
        // client no longer finds a local object for the controller's netId, register the
        // controller's GameObject under that id again. An id that already has something
        // registered is left alone.
        private static void ApplyDeathTimerHeal(Harmony h, Assembly mod)
        {
            try
            {
                var updateTimers = mod.GetType("PlayerRespawnSystem.UIDeathTimerController")?.GetMethod("CmdUpdateAllDeathTimers", Any, null, Type.EmptyTypes, null);
                // The UNet types are looked up by assembly-qualified name; any of them may come
                // back null, and the null checks below cover that.
                var clientScene = Type.GetType("UnityEngine.Networking.ClientScene, com.unity.multiplayer-hlapi.Runtime");
                var server = Type.GetType("UnityEngine.Networking.NetworkServer, com.unity.multiplayer-hlapi.Runtime");
                var behaviourType = Type.GetType("UnityEngine.Networking.NetworkBehaviour, com.unity.multiplayer-hlapi.Runtime");
                var idType = Type.GetType("UnityEngine.Networking.NetworkInstanceId, com.unity.multiplayer-hlapi.Runtime");
                var netId = behaviourType?.GetProperty("netId", Any);
                var isEmpty = idType?.GetMethod("IsEmpty", Any, null, Type.EmptyTypes, null);
                // Both signatures take NetworkInstanceId, so they can only be looked up once
                // idType is known.
                var find = idType == null ? null : clientScene?.GetMethod("FindLocalObject", BindingFlags.Public | BindingFlags.Static, null, new[] { idType }, null);
                var set = idType == null ? null : clientScene?.GetMethod("SetLocalObject", BindingFlags.Public | BindingFlags.Static, null, new[] { idType, typeof(GameObject) }, null);
                var localActive = server?.GetProperty("localClientActive", BindingFlags.Public | BindingFlags.Static);
                // If any piece is missing, nothing is patched and the delegates below stay null,
                // so EnsureDeathTimerLocal returns false.
                if (updateTimers == null || netId == null || isEmpty == null || find == null || set == null || localActive == null)
                {
                    CompatShieldPatcher.Log.LogWarning("Respawn hook churn fix: death-timer self-heal not applied (UIDeathTimerController.CmdUpdateAllDeathTimers or the UNet ClientScene API not found)");
                    return;
                }
                // These delegates wrap the reflected UNet calls, so EnsureDeathTimerLocal works on
                // boxed ids and never names the UNet types.
                LocalClientActive = () => (bool)localActive.GetValue(null);
                NetIdOf = b => netId.GetValue(b);
                NetIdEmpty = id => (bool)isEmpty.Invoke(id, null);
                FindLocal = id => find.Invoke(null, new[] { id }) as GameObject;
                SetLocal = (id, go) => set.Invoke(null, new object[] { id, go });
                // The prefix runs before every call to CmdUpdateAllDeathTimers.
                h.Patch(updateTimers, prefix: M(nameof(DeathTimerPrefix)));
                CompatShieldPatcher.Log.LogInfo("PlayerRespawnSystem: if the host's own client loses track of the death-timer object, it is registered again before the next timer update");
            }
            catch (Exception e) { CompatShieldPatcher.Log.LogError("Respawn hook churn fix: death-timer self-heal failed to apply: " + e); }
        }

        /// <summary>
        /// Exceptions are swallowed so the original command always runs.
        /// </summary>
        private static void DeathTimerPrefix(object __instance)
        {
            try { EnsureDeathTimerLocal(__instance, (__instance as Component)?.gameObject); } catch { }
        }

        /// <summary>
        /// Returns true only when it registered the object. That needs a host with an active local
        /// client, a non-empty netId, and nothing found for that id.
        /// </summary>
        internal static bool EnsureDeathTimerLocal(object behaviour, GameObject go)
        {
            // LocalClientActive is still null when the self-heal was not set up.
            if (behaviour == null || LocalClientActive == null || !LocalClientActive()) return false;
            var id = NetIdOf(behaviour);
            // The cast to object compares against a true null, skipping Unity's overloaded ==. A
            // destroyed GameObject still registered under the id therefore counts as found and is
            // left alone.
            if (id == null || NetIdEmpty(id) || (object)FindLocal(id) != null) return false;
            // The object is registered under the behaviour's own netId.
            SetLocal(id, go);
            Healed++;
            if (!loggedHeal)
            {
                loggedHeal = true;
                CompatShieldPatcher.Log.LogInfo(string.Format("PlayerRespawnSystem: the host's own client had lost its death-timer object (netId {0}); registered it again before the next timer update (shown once)", id));
            }
            return true;
        }

        private static bool loggedHeal;

        /// <summary>
        /// Healed counts re-registrations, and the delegates below are filled in only by
        /// ApplyDeathTimerHeal.
        /// </summary>
        internal static int Healed;
        internal static Func<bool> LocalClientActive;
        internal static Func<object, object> NetIdOf;
        internal static Func<object, bool> NetIdEmpty;
        internal static Func<object, GameObject> FindLocal;
        internal static Action<object, GameObject> SetLocal;

        /// <summary>
        /// Returns null on success or a reason otherwise. It sets systemType and systemField as it
        /// goes, even when it fails.
        /// </summary>
        internal static string Resolve(Assembly mod, out MethodInfo awake, out MethodInfo destroy)
        {
            awake = destroy = null;
            var plugin = mod.GetType("PlayerRespawnSystem.PlayerRespawnSystemPlugin");
            systemType = mod.GetType("PlayerRespawnSystem.PlayerRespawnSystem");
            if (plugin == null || systemType == null)
                return "PlayerRespawnSystemPlugin or PlayerRespawnSystem type not found";
            awake = plugin.GetMethod("Run_Awake", Any);
            destroy = plugin.GetMethod("Run_OnDestroy", Any);
            systemField = plugin.GetField("playerRespawnSystem", Any);
            // Both hooks must be instance methods taking exactly two parameters.
            if (awake == null || destroy == null || awake.IsStatic || destroy.IsStatic
                || awake.GetParameters().Length != 2 || destroy.GetParameters().Length != 2)
                return "PlayerRespawnSystemPlugin.Run_Awake/Run_OnDestroy not found or not two-argument hook methods";
            // The field's type must be exactly the system type, or SameField and the IL matching
            // would not line up.
            if (systemField == null || systemField.FieldType != systemType)
                return "PlayerRespawnSystemPlugin.playerRespawnSystem not found";
            // Everything the fix's own code reads. If the mod changes shape, do not half-apply.
            var respawnerType = systemType.GetField("playerRespawner", Any)?.FieldType;
            // GetSetMethod(true) also accepts a non-public setter, which ResetRunState later
            // invokes.
            if (respawnerType == null || respawnerType.GetField("respawnQueue", Any) == null
                || respawnerType.GetProperty("IsAdvancingStage", Any)?.GetSetMethod(true) == null)
                return "PlayerRespawner's respawnQueue or IsAdvancingStage not found";
            var fieldInfo = systemType.GetField("respawnControllers", Any);
            if (fieldInfo == null || !typeof(IDictionary).IsAssignableFrom(fieldInfo.FieldType))
                return "PlayerRespawnSystem.respawnControllers not found";
            var isActiveSetter = mod.GetType("PlayerRespawnSystem.RespawnController")
                ?.GetProperty("IsActive", Any)?.GetSetMethod(true);
            if (isActiveSetter == null) return "RespawnController.IsActive setter not found";
            var controllerTypes = ControllerTypes(mod);
            // Every controller type must expose a public static bool IsEnabled, because
            // SameControllerSet casts that value to bool.
            if (controllerTypes.Count == 0 || controllerTypes.Any(t => t.GetProperty("IsEnabled", BindingFlags.Public | BindingFlags.Static)?.PropertyType != typeof(bool)))
                return "the respawn controller types (AssociatedRespawnType) or their static IsEnabled not found";
            var timers = mod.GetType("PlayerRespawnSystem.TimedRespawnController")?.GetField("userRespawnTimers", Any);
            if (timers == null || timers.FieldType.GetMethod("ClearTimers", Any, null, Type.EmptyTypes, null) == null)
                return "TimedRespawnController.userRespawnTimers.ClearTimers() not found";
            // Counts adjacent pairs of AddComponent<PlayerRespawnSystem>() directly followed by a
            // store into playerRespawnSystem. The transpiler replaces only the first pair, so
            // exactly one is required; two pairs give n = 2 and an error.
            var seq = PatchProcessor.ReadMethodBody(awake).ToList();
            var n = 0;
            for (var i = 0; i + 1 < seq.Count; i++)
                if (IsAddSystem(seq[i].Key, seq[i].Value) && IsSystemStore(seq[i + 1].Key, seq[i + 1].Value)) n++;
            if (n != 1) return $"Run_Awake stores gameObject.AddComponent<PlayerRespawnSystem>() into playerRespawnSystem {n} times, not once";
            seq = PatchProcessor.ReadMethodBody(destroy).ToList();
            var m = 0;
            // Starts at 1 because each Destroy call is checked against the load just before it.
            for (var i = 1; i < seq.Count; i++)
                if (IsDestroy(seq[i].Key, seq[i].Value) && IsSystemLoad(seq[i - 1].Key, seq[i - 1].Value)) m++;
            if (m != 1) return $"Run_OnDestroy calls Object.Destroy(playerRespawnSystem) {m} times, not once";
            return null;
        }

        // --- Run_Awake: reuse the kept system instead of adding a new one ---

        private static bool SameField(FieldInfo f) => systemField != null
            && f.MetadataToken == systemField.MetadataToken && f.Module == systemField.Module;

        /// <summary>
        /// Accepts call or callvirt to the parameterless generic GameObject.AddComponent&lt;T&gt;,
        /// with T exactly the system type.
        /// </summary>
        private static bool IsAddSystem(OpCode op, object operand)
        {
            if (op != OpCodes.Callvirt && op != OpCodes.Call) return false;
            return operand is MethodInfo m && m.Name == "AddComponent" && m.DeclaringType == typeof(GameObject)
                && m.IsGenericMethod && m.GetParameters().Length == 0 && m.GetGenericArguments().Length == 1
                && m.GetGenericArguments()[0] == systemType;
        }

        /// <summary>
        /// A store into playerRespawnSystem, matched by metadata token and module.
        /// </summary>
        private static bool IsSystemStore(OpCode op, object operand) => op == OpCodes.Stfld && operand is FieldInfo f && SameField(f);

        /// <summary>
        /// A load from playerRespawnSystem, matched the same way.
        /// </summary>
        private static bool IsSystemLoad(OpCode op, object operand) => op == OpCodes.Ldfld && operand is FieldInfo f && SameField(f);

        /// <summary>
        /// Only the one-argument overload matches, so Destroy(obj, delay) is never swapped.
        /// </summary>
        private static bool IsDestroy(OpCode op, object operand)
        {
            return op == OpCodes.Call && operand is MethodInfo m && m.Name == "Destroy" && m.DeclaringType == typeof(UnityEngine.Object) && m.GetParameters().Length == 1;
        }

        /// <summary>
        /// Swaps the AddComponent call for ReuseOrAdd&lt;T&gt;. The static method takes the same
        /// GameObject already on the stack and returns a T, and the following stfld still stores
        /// the result.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReuseTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var seq = instructions.ToList();
            for (var i = 0; i + 1 < seq.Count; i++)
            {
                if (IsAddSystem(seq[i].opcode, seq[i].operand) && IsSystemStore(seq[i + 1].opcode, seq[i + 1].operand))
                {
                    // Call, not callvirt, because the replacement is static.
                    seq[i].opcode = OpCodes.Call;
                    seq[i].operand = typeof(RespawnHookChurnFix).GetMethod(nameof(ReuseOrAdd), BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(systemType);
                    swappedAdd = true;
                    // Only the first match is replaced, which matches the single pair Resolve
                    // required.
                    return seq;
                }
            }
            RerunMiss("Run_Awake's AddComponent<PlayerRespawnSystem>()");
            return seq;
        }

        /// <summary>
        /// Only the operand changes, since the original is already a static call. KeepOrDestroy
        /// consumes the loaded field value and returns nothing, just like Object.Destroy(Object).
        /// </summary>
        private static IEnumerable<CodeInstruction> KeepTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var seq = instructions.ToList();
            for (var i = 1; i < seq.Count; i++)
            {
                if (IsDestroy(seq[i].opcode, seq[i].operand) && IsSystemLoad(seq[i - 1].opcode, seq[i - 1].operand))
                {
                    seq[i].operand = typeof(RespawnHookChurnFix).GetMethod(nameof(KeepOrDestroy), BindingFlags.NonPublic | BindingFlags.Static);
                    swappedDestroy = true;
                    return seq;
                }
            }
            RerunMiss("Run_OnDestroy's Object.Destroy(playerRespawnSystem)");
            return seq;
        }

        /// <summary>
        /// When a method is patched again later, Harmony re-runs these transpilers on its current
        /// body, and a missing pattern lands here; it warns once after a successful apply.
        /// </summary>
        private static void RerunMiss(string what)
        {
            if (!applied || loggedRerunMiss) return;
            loggedRerunMiss = true;
            CompatShieldPatcher.Log.LogWarning("Respawn hook churn fix: " + what + " is no longer where it was (another mod re-patched the method), so PlayerRespawnSystem's respawn hooks cycle every run again from here on (shown once)");
        }

        // --- Run_OnDestroy: keep the system alive instead of destroying it ---

        private static void KeepOrDestroy(object system)
        {
            // A null system leaves Kept as it was and destroys nothing.
            if (system == null) return;
            try
            {
                // Timers are cleared at run end as well; if that throws, the system is destroyed
                // instead of kept.
                ClearTimers(system);
                Kept = system;
                // Kept is not claimed until the next Run_Awake asks for it.
                claimed = false;
                if (!loggedKept) { loggedKept = true; CompatShieldPatcher.Log.LogInfo("PlayerRespawnSystem: kept its respawn hooks at run end instead of removing them (shown once)"); }
            }
            catch (Exception e)
            {
                // A mod that changed this far in a later release must not fail at run end
                // every run; destroy as the mod does, once per session.
                Kept = null;
                if (!loggedKeepError) { loggedKeepError = true; CompatShieldPatcher.Log.LogError("Respawn hook churn fix: keeping the respawn system at run end failed, so it is destroyed as the mod does (shown once): " + e); }
                // A deferred Destroy, the same call the mod made.
                DestroyObject(system);
            }
        }

        /// <summary>
        /// Hands Run_Awake the kept system when it is alive and its controllers still match.
        /// Otherwise it drops the kept system and adds a new component, which becomes Kept.
        /// </summary>
        private static T ReuseOrAdd<T>(GameObject host) where T : class
        {
            var kept = Kept;
            if (kept != null)
            {
                try
                {
                    // IsAlive uses Unity's bool conversion, so a destroyed component counts as
                    // dead and falls through to a new build.
                    if (IsAlive(kept) && !SameControllerSet(kept))
                    {
                        // The enabled controllers differ from the ones the kept system was
                        // built with, so it would keep the old set's controllers. Rebuild.
                        Kept = null;
                        // DestroyImmediate takes the old component off the host before the new one
                        // is added below.
                        DestroyObjectNow(kept);
                        CompatShieldPatcher.Log.LogInfo("PlayerRespawnSystem: its enabled respawn controllers changed since the last run, so the kept system was rebuilt");
                    }
                    else if (IsAlive(kept))
                    {
                        // May throw MissingMemberException; the catch then destroys the kept
                        // system and builds a new one.
                        ResetRunState(kept);
                        claimed = true;
                        Reused++;
                        if (!loggedReused) { loggedReused = true; CompatShieldPatcher.Log.LogInfo("PlayerRespawnSystem: reused its respawn hooks from the earlier run instead of re-adding them (shown once)"); }
                        return (T)kept;
                    }
                }
                catch (Exception e)
                {
                    // A mod that changed its respawn system between its versions must not fail at
                    // run start every run; build as the mod does, once per session.
                    Kept = null;
                    if (!loggedReuseError) { loggedReuseError = true; CompatShieldPatcher.Log.LogError("Respawn hook churn fix: reusing the kept respawn system failed, so it is destroyed and the mod builds a new one (shown once): " + e); }
                    // Destroying may itself fail; that is logged and a new system is still built.
                    try { DestroyObjectNow(kept); }
                    catch (Exception e2) { CompatShieldPatcher.Log.LogError("Respawn hook churn fix: destroying it failed too: " + e2); }
                }
                // Reached after a dead kept system, a rebuild or a failure, so a new one is built
                // from here.
                Kept = null;
            }
            Built++;
            var result = AddSystem(host, typeof(T));
            // The new system is stored as Kept and marked claimed, so AwakePostfix leaves it
            // alone.
            Kept = result;
            claimed = true;
            return (T)result;
        }

        // Every Run_Awake starts unclaimed; ReuseOrAdd claims the kept system when the mod asks for one.
        private static void AwakePrefix() => claimed = false;

        /// <summary>
        /// When Run_Awake returned without calling ReuseOrAdd, the kept system is removed. A kept
        /// system that is already dead is just dropped.
        /// </summary>
        private static void AwakePostfix()
        {
            try
            {
                if (Kept == null || claimed) return;
                var leftover = Kept;
                Kept = null;
                if (!IsAlive(leftover)) return;
                DestroyedKept++;
                DestroyObject(leftover);
                CompatShieldPatcher.Log.LogInfo("PlayerRespawnSystem: a run in a game mode it ignores started, so its respawn hooks from the earlier run were removed");
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogError("Respawn hook churn fix: removing the kept respawn system at an ignored game mode's run start failed: " + e);
            }
        }

        // --- Run state PlayerRespawnSystem would have reset by destroying and rebuilding itself ---

        internal static void ResetRunState(object system)
        {
            // Reset order: empty the respawn queue, clear IsAdvancingStage, set each controller's
            // IsActive, then clear the timers. Any null member throws.
            var respawner = Field(system, "playerRespawner") ?? throw new MissingMemberException("playerRespawner is null");
            var queue = Field(respawner, "respawnQueue") ?? throw new MissingMemberException("respawnQueue is null");
            queue.GetType().GetMethod("Clear", Any, null, Type.EmptyTypes, null).Invoke(queue, null);
            Set(respawner, "IsAdvancingStage", false);
            foreach (var controller in Controllers(system))
                Set(controller, "IsActive", IsTimed(controller));
            ClearTimers(system);
        }

        /// <summary>
        /// Skips controllers that are not timed; a null userRespawnTimers throws.
        /// </summary>
        private static void ClearTimers(object system)
        {
            foreach (var controller in Controllers(system))
            {
                if (!IsTimed(controller)) continue;
                var timers = Field(controller, "userRespawnTimers") ?? throw new MissingMemberException("userRespawnTimers is null");
                timers.GetType().GetMethod("ClearTimers", Any, null, Type.EmptyTypes, null).Invoke(timers, null);
            }
        }

        /// <summary>
        /// Matched by type name only.
        /// </summary>
        private static bool IsTimed(object controller)
        {
            // Only the timed controller starts a run active and holds respawn timers.
            return controller.GetType().Name == "TimedRespawnController";
        }

        // Every non-abstract type in the mod carrying its AssociatedRespawnType attribute.
        // The set a system is built with is the subset whose static IsEnabled is true.
        private static List<Type> ControllerTypes(Assembly mod) => mod.GetTypes().Where(t => !t.IsAbstract && t.GetCustomAttributes(false).Any(a => a.GetType().Name == "AssociatedRespawnType")).ToList();

        /// <summary>
        /// Compares type sets. For example, a system built with {TimedRespawnController, X} differs
        /// from {TimedRespawnController} once X's IsEnabled turns false, and is rebuilt.
        /// </summary>
        private static bool SameControllerSet(object system)
        {
            // The controller types are found in the assembly that defines the system type.
            var enabled = new HashSet<Type>(ControllerTypes(systemType.Assembly).Where(t => (bool)t.GetProperty("IsEnabled", BindingFlags.Public | BindingFlags.Static).GetValue(null, null)));
            var kept = new HashSet<Type>(Controllers(system).Select(c => c.GetType()));
            return kept.SetEquals(enabled);
        }

        /// <summary>
        /// Null dictionary values are skipped; a null dictionary throws.
        /// </summary>
        private static IEnumerable<object> Controllers(object system)
        {
            var dict = Field(system, "respawnControllers") as IDictionary ?? throw new MissingMemberException("respawnControllers is null");
            foreach (var c in dict.Values) if (c != null) yield return c;
        }

        /// <summary>
        /// A missing field throws with the type and field name; a field that exists but holds null
        /// is returned as null.
        /// </summary>
        private static object Field(object obj, string name) => (obj.GetType().GetField(name, Any) ?? throw new MissingMemberException(obj.GetType().Name + "." + name)).GetValue(obj);

        // The setter is taken from the property's declaring type: a private setter of a base class
        // is not found through the derived type.
        private static void Set(object obj, string name, object value) => ((obj.GetType().GetProperty(name, Any) ?? throw new MissingMemberException(obj.GetType().Name + "." + name)).DeclaringType.GetProperty(name, Any).GetSetMethod(true) ?? throw new MissingMemberException(obj.GetType().Name + "." + name + " setter")).Invoke(obj, new[] { value });

        // Injectable seams
        internal static Func<object, bool> IsAlive = o => o is UnityEngine.Object u && u;
        /// <summary>
        /// A deferred Destroy, like the mod's own call.
        /// </summary>
        internal static Action<object> DestroyObject = o => UnityEngine.Object.Destroy((UnityEngine.Object)o);
        /// <summary>
        /// An immediate destroy, used where a replacement is added right after.
        /// </summary>
        internal static Action<object> DestroyObjectNow = o => UnityEngine.Object.DestroyImmediate((UnityEngine.Object)o);
        /// <summary>
        /// The non-generic AddComponent(Type), because the type is only known at runtime.
        /// </summary>
        internal static Func<GameObject, Type, object> AddSystem = (host, type) => host.AddComponent(type);
    }
}
