/*
 * Patches three methods of a loaded mod assembly with Harmony: two slam hooks on Hooks and
 * UndoHooks on HookBehavior. For the slam hooks, a transpiler swaps the
 * ProjectileController.ghostPrefab read and the transform and localScale calls after it for
 * guarded helpers that can load the ghost from ghostPrefabAddress. It also marks the hook's single
 * orig_ call, so the prefix and finalizer can run orig when the hook throws before reaching it.
 * For UndoHooks, a transpiler turns the SlideIntroState add_OnEnter into a remove and makes
 * Cleanup handler adds remove first. The transpilers report through static fields that the Patch
 * helpers reset before and read after each Patch call, so patching must happen one method at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace CompatShield
{
public static class InfernoMithrixFix
{
    /// <summary>
    /// Keys (see Key) of slam hooks whose single orig call got marked; the finalizer only runs orig
    /// itself for these.
    /// </summary>
    static readonly HashSet<string> marked = new HashSet<string>();
    /// <summary>
    /// Keys already logged by Note, so each such message appears once per process.
    /// </summary>
    static readonly HashSet<string> noted = new HashSet<string>();
    /// <summary>
    /// Assignable loader that GhostOf calls with the ghostPrefabAddress value; defaults to a
    /// synchronous Addressables load.
    /// </summary>
    internal static Func<object, object> LoadGhost = LoadFromAddress;
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
    const string SlideIntroHooks = "On.EntityStates.BrotherMonster.SlideIntroState";
    enum GhostRead { Unexpected, Guarded, Absent }
    /// <summary>
    /// Outcome of the latest SlamTranspiler run, reset to Unexpected before each slam patch.
    /// </summary>
    static GhostRead ghostRead;
    static bool origMarked;
    /// <summary>
    /// Written by UndoTranspiler: SlideIntroState add and remove counts, whether the add was
    /// swapped, and how many Cleanup hook adds were made single.
    /// </summary>
    static int adds, removes, swapped, single;
    /// <summary>
    /// One flag per active slam hook call on this thread: Prefix pushes false, OrigReached turns
    /// the top to true, Finalizer pops it, so nested calls each keep their own flag.
    /// </summary>
    [ThreadStatic] static Stack<bool> frames;
    /// <summary>
    /// Controller type that ghostField and addressField were looked up on.
    /// </summary>
    static Type fieldsOf;
    static FieldInfo ghostField, addressField;
    /// <summary>
    /// Taken from the instructions SlamTranspiler replaces; shared by both slam hooks, so the later
    /// patch's methods are kept.
    /// </summary>
    static MethodInfo getTransform, setLocalScale;
    /// <summary>
    /// A one-entry cache: cachedGhost belongs to cachedFor, and triedFor is the last controller for
    /// which no ghost could be found.
    /// </summary>
    static object cachedFor, cachedGhost, triedFor;

    /// <summary>
    /// Each Patch helper has its own try, so one failing hook leaves the others patched; this outer
    /// catch covers the type lookups.
    /// </summary>
    public static void Apply(Harmony h, Assembly inferno)
    {
        try
        {
            var hooks = inferno.GetType("Inferno.Skill_Misc.Hooks");
            var behavior = inferno.GetType("Inferno.Skill_Misc.HookBehavior");
            if (hooks == null || behavior == null)
            {
                CompatShieldPatcher.Log.LogWarning("Inferno Mithrix fix: Inferno.Skill_Misc types not found (mod updated?), not applied");
                return;
            }
            PatchSlamHook(h, hooks, "WeaponSlam");
            PatchSlamHook(h, hooks, "CleanupPillar");
            PatchUndoHooks(h, behavior);
        }
        catch (Exception e) { CompatShieldPatcher.Log.LogError("Inferno Mithrix fix failed to apply: " + e); }
    }

    static HarmonyMethod M(string name) =>
        new HarmonyMethod(typeof(InfernoMithrixFix).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static));

    /// <summary>
    /// For example "Inferno.Skill_Misc.Hooks::WeaponSlam"; used in marked and as a Note key.
    /// </summary>
    static string Key(MethodBase m) => m.DeclaringType?.FullName + "::" + m.Name;

    static void PatchSlamHook(Harmony h, Type hooks, string name)
    {
        try
        {
            var m = hooks.GetMethod(name, Any);
            // Exactly two parameters are required because Finalizer treats args[0] as the orig
            // delegate and args[1] as its argument.
            if (m == null || m.GetParameters().Length != 2)
            {
                CompatShieldPatcher.Log.LogWarning("Inferno Mithrix fix: Hooks." + name + " not found, not applied");
                return;
            }
            // h.Patch runs SlamTranspiler during the call, and that method writes these fields, so
            // they are reset first and read right after.
            ghostRead = GhostRead.Unexpected;
            origMarked = false;
            h.Patch(m, prefix: M("Prefix"), transpiler: M("SlamTranspiler"), finalizer: M("Finalizer"));
            if (origMarked) marked.Add(Key(m));
            if (ghostRead == GhostRead.Guarded) CompatShieldPatcher.Log.LogInfo(
                "Inferno: Hooks." + name + " now finds the pillar ghost at its new address, so Mithrix's hammer slam happens again");
            else if (ghostRead == GhostRead.Absent) CompatShieldPatcher.Log.LogInfo(
                "Inferno: Hooks." + name + " no longer reads ProjectileController.ghostPrefab, ghost fix not needed");
            else CompatShieldPatcher.Log.LogWarning("Inferno Mithrix fix: unexpected IL in Hooks." + name + " (maybe a newer Inferno), ghost read left unchanged");
            // Without a mark the finalizer never runs orig for this hook and only passes its
            // exceptions through.
            if (!origMarked) CompatShieldPatcher.Log.LogWarning("Inferno Mithrix fix: no single orig call in Hooks." + name + ", crash fallback inactive");
        }
        catch (Exception e) { CompatShieldPatcher.Log.LogError("Inferno Mithrix fix for Hooks." + name + " failed to apply: " + e); }
    }

    static void PatchUndoHooks(Harmony h, Type behavior)
    {
        try
        {
            var m = behavior.GetMethod("UndoHooks", Any);
            if (m == null)
            {
                CompatShieldPatcher.Log.LogWarning("Inferno Mithrix fix: HookBehavior.UndoHooks not found, dash hook fix not applied");
                return;
            }
            // Reset because UndoTranspiler only adds to single and only sets swapped when it
            // swaps.
            adds = removes = swapped = single = 0;
            h.Patch(m, transpiler: M("UndoTranspiler"));
            if (swapped == 1) CompatShieldPatcher.Log.LogInfo(
                "Inferno: run-end cleanup now removes its Mithrix dash (SlideIntroState) hook instead of stacking another copy");
            else if (adds == 0 && removes > 0) CompatShieldPatcher.Log.LogInfo(
                "Inferno: this version already removes its SlideIntroState hook at run end, nothing to change");
            else CompatShieldPatcher.Log.LogWarning("Inferno Mithrix fix: unexpected IL in HookBehavior.UndoHooks (maybe a newer Inferno), dash hook left unchanged");
            if (single > 0) CompatShieldPatcher.Log.LogInfo(
                $"Inferno: run-end cleanup now keeps at most one copy of its {single} reset hooks (CleanupPillar...), " +
                "so a non-Inferno run can't leave one behind that shrinks Mithrix's pillar in the next Inferno run");
            else CompatShieldPatcher.Log.LogInfo("Inferno: no run-end reset hooks found in HookBehavior.UndoHooks, nothing to keep single");
        }
        catch (Exception e) { CompatShieldPatcher.Log.LogError("Inferno Mithrix fix for HookBehavior.UndoHooks failed to apply: " + e); }
    }

    /// <summary>
    /// Matches by method name only, whatever type declares it.
    /// </summary>
    static bool Calls(CodeInstruction ci, string method) =>
        (ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt) &&
        ci.operand is MethodInfo m && m.Name == method;
    /// <summary>
    /// A call to Invoke on a delegate type named orig_..., the original-method delegate that an
    /// On.* hook receives.
    /// </summary>
    static bool IsOrigInvoke(CodeInstruction ci) =>
        Calls(ci, "Invoke") && ((MethodInfo)ci.operand).DeclaringType?.Name.StartsWith("orig_") == true;
    /// <summary>
    /// A local operand may be a LocalBuilder or another object; two LocalBuilders with the same
    /// index count as the same local.
    /// </summary>
    static bool SameLocal(object a, object b) => Equals(a, b) ||
        (a is LocalBuilder x && b is LocalBuilder y && x.LocalIndex == y.LocalIndex);
    /// <summary>
    /// Maps a store-to-local to the load of that same local, keeping the operand for the short and
    /// long forms; null for any other instruction.
    /// </summary>
    static CodeInstruction LoadFor(CodeInstruction st)
    {
        if (st.opcode == OpCodes.Stloc_0) return new CodeInstruction(OpCodes.Ldloc_0);
        if (st.opcode == OpCodes.Stloc_1) return new CodeInstruction(OpCodes.Ldloc_1);
        if (st.opcode == OpCodes.Stloc_2) return new CodeInstruction(OpCodes.Ldloc_2);
        if (st.opcode == OpCodes.Stloc_3) return new CodeInstruction(OpCodes.Ldloc_3);
        if (st.opcode == OpCodes.Stloc_S) return new CodeInstruction(OpCodes.Ldloc_S, st.operand);
        if (st.opcode == OpCodes.Stloc) return new CodeInstruction(OpCodes.Ldloc, st.operand);
        return null;
    }

    static IEnumerable<CodeInstruction> SlamTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();

        // Replace the ProjectileController.ghostPrefab read, the transform getter and the
        // localScale setter that follow it with guarded helpers.
        int readAt = code.FindIndex(ci => ci.opcode == OpCodes.Ldfld &&
            ci.operand is FieldInfo f && f.Name == "ghostPrefab" && f.DeclaringType?.Name == "ProjectileController");
        // No ghostPrefab read leaves the code as it is; readAt + 4 < Count makes sure the indices
        // checked below exist.
        if (readAt < 0) ghostRead = GhostRead.Absent;
        else if (readAt + 4 < code.Count)
        {
            var load = LoadFor(code[readAt + 1]); // the field value stored to a local
            int get = -1, set = -1;
            // Pattern A: ldfld, stloc X, ldloc X, get_transform gives get = readAt + 3; pattern B:
            // ldfld then get_transform gives get = readAt + 1.
            if (load != null && code[readAt + 2].opcode == load.opcode &&
                SameLocal(code[readAt + 2].operand, load.operand) && Calls(code[readAt + 3], "get_transform"))
            { // stored, loaded again, then .transform
                get = readAt + 3;
            }
            else if (Calls(code[readAt + 1], "get_transform"))
            { // .transform read straight off the stack
                get = readAt + 1;
            }
            // get stays -1 when neither pattern matched, so the loop never runs and set stays -1;
            // otherwise it checks up to seven instructions after get, e.g. get = 20 checks 21 to
            // 27.
            for (int i = get + 1; get > 0 && i < code.Count && i <= get + 7; i++)
                if (Calls(code[i], "set_localScale")) { set = i; break; }
            if (set > 0)
            {
                // The original operands are read here, before they are overwritten.
                var type = ((FieldInfo)code[readAt].operand).FieldType;
                getTransform = (MethodInfo)code[get].operand;
                setLocalScale = (MethodInfo)code[set].operand;
                // Each call replaces its instruction in place with the same stack use, instance
                // first then argument, so the stack layout stays as it was.
                code[readAt].opcode = OpCodes.Call;
                code[readAt].operand = typeof(InfernoMithrixFix).GetMethod(nameof(GhostOf));
                code[get].opcode = OpCodes.Call;
                code[get].operand = typeof(InfernoMithrixFix).GetMethod(nameof(TransformOf));
                code[set].opcode = OpCodes.Call;
                code[set].operand = typeof(InfernoMithrixFix).GetMethod(nameof(SetLocalScale));
                // This insert is done last because it shifts every index after readAt. GhostOf
                // returns object, so the cast gives the next instruction the field's own type
                // again.
                code.Insert(readAt + 1, new CodeInstruction(OpCodes.Castclass, type));
                ghostRead = GhostRead.Guarded;
            }
        }

        // Call OrigReached right before the single orig delegate call, so the finalizer
        // knows whether the hook got that far.
        if (code.Count(IsOrigInvoke) == 1)
        {
            int i = code.FindIndex(IsOrigInvoke);
            var origCall = new CodeInstruction(code[i].opcode, code[i].operand);
            // Changing this instruction rather than inserting before it keeps any labels on it, so
            // a jump to the orig call also runs OrigReached, which takes and leaves nothing on the
            // stack.
            code[i].opcode = OpCodes.Call;
            code[i].operand = typeof(InfernoMithrixFix).GetMethod(nameof(OrigReached));
            code.Insert(i + 1, origCall);
            origMarked = true;
        }
        return code;
    }

    /// <summary>True if the instruction calls the given SlideIntroState hook accessor.</summary>
    internal static bool OnSlideIntroAccessor(CodeInstruction ci, string accessor) =>
        Calls(ci, accessor) && ((MethodInfo)ci.operand).DeclaringType?.FullName == SlideIntroHooks;

    static IEnumerable<CodeInstruction> UndoTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var addCalls = code.Where(ci => OnSlideIntroAccessor(ci, "add_OnEnter")).ToList();
        adds = addCalls.Count;
        removes = code.Count(ci => OnSlideIntroAccessor(ci, "remove_OnEnter"));
        // A single add_OnEnter on SlideIntroState becomes the matching remove_OnEnter.
        if (adds == 1 && RemoveFor((MethodInfo)addCalls[0].operand) is MethodInfo slideRemove) { addCalls[0].operand = slideRemove; swapped = 1; }
        // A static On.* hook add whose handler is a Cleanup... method of Hooks first
        // removes that handler, so it is hooked at most once.
        for (int i = code.Count - 1; i > 0; i--)
        {
            if (code[i].opcode != OpCodes.Call || !(code[i].operand is MethodInfo add) || !add.IsStatic || !add.Name.StartsWith("add_"))
                continue;
            var owner = add.DeclaringType;
            if (owner == null || owner.FullName?.StartsWith("On.") != true) continue;
            bool cleanupHandler = false;
            // Looks at most eight instructions back for the handler's ldftn, stopping at an
            // earlier add_ or remove_ call so another hook's handler isn't counted.
            for (int j = i - 1; j >= 0 && j >= i - 8; j--)
            {
                // stop at the previous hook call
                if (code[j].opcode == OpCodes.Call || code[j].opcode == OpCodes.Callvirt)
                    if (code[j].operand is MethodInfo o && (o.Name.StartsWith("add_") || o.Name.StartsWith("remove_")))
                        break;
                if (code[j].opcode == OpCodes.Ldftn && code[j].operand is MethodInfo ep && ep.Name.StartsWith("Cleanup"))
                {
                    if (ep.DeclaringType?.FullName == "Inferno.Skill_Misc.Hooks") { cleanupHandler = true; break; }
                }
            }
            var remove = cleanupHandler ? RemoveFor(add) : null;
            if (remove == null) continue;
            // the handler is duplicated: removed once, then added again
            code[i].opcode = OpCodes.Dup; code[i].operand = null;
            code.Insert(i + 1, new CodeInstruction(OpCodes.Call, remove));
            code.Insert(i + 2, new CodeInstruction(OpCodes.Call, add));
            single++;
        }
        return code;
    }

    /// <summary>
    /// Turns add_X into remove_X on the same type with the same parameter types; null if that
    /// public static method doesn't exist.
    /// </summary>
    static MethodInfo RemoveFor(MethodInfo add) => add.DeclaringType?.GetMethod(
        "remove_" + add.Name.Substring(4), BindingFlags.Public | BindingFlags.Static, null,
        add.GetParameters().Select(p => p.ParameterType).ToArray(), null);

    // --- run-time guards -------------------------------------------------------------

    /// <summary>Replaces the ghostPrefab read: the field's value if set, otherwise the ghost
    /// loaded from ghostPrefabAddress (cached per controller), or null.</summary>
    public static object GhostOf(object controller)
    {
        try
        {
            if (controller == null) return null;
            var t = controller.GetType();
            // Fields are looked up again only when the controller type changes.
            if (t != fieldsOf)
            {
                ghostField = t.GetField("ghostPrefab", Any);
                addressField = t.GetField("ghostPrefabAddress", Any);
                fieldsOf = t;
            }
            var fieldGhost = ghostField?.GetValue(controller);
            // A set and living field value always wins over the address.
            if (!IsMissing(fieldGhost)) return fieldGhost;
            if (controller == cachedFor && !IsMissing(cachedGhost)) return cachedGhost;
            // Stops repeat loads for a controller that already had no ghost, until a different
            // controller is tried.
            if (controller == triedFor) return null; // already tried, nothing found
            var address = addressField?.GetValue(controller);
            var ghost = address == null ? null : LoadGhost(address);
            if (IsMissing(ghost))
            {
                triedFor = controller;
                Note("noghost", "Inferno: Mithrix's pillar ghost not found, only the pillar itself is resized (shown once)");
                return null;
            }
            cachedFor = controller;
            cachedGhost = ghost;
            Note("ghost", "Inferno: Mithrix's pillar ghost loaded from its new address (shown once)");
            return ghost;
        }
        catch (Exception e) { Note("ghosterror", "Inferno: couldn't load Mithrix's pillar ghost, skipping its resize: " + e.Message); return null; }
    }

    /// <summary>The ghost's transform, or null if the ghost is missing or the read fails.</summary>
    public static object TransformOf(object ghost)
    {
        // getTransform runs by reflection, so its exception comes wrapped and the inner one holds
        // the real message.
        try { return IsMissing(ghost) ? null : getTransform.Invoke(ghost, null); }
        catch (Exception e) { Note("transform", "Inferno: couldn't reach Mithrix's pillar ghost, skipping its resize: " + (e.InnerException ?? e).Message); return null; }
    }

    public static void SetLocalScale(object transform, Vector3 scale)
    {
        // A missing transform makes this a no-op.
        try { if (!IsMissing(transform)) setLocalScale.Invoke(transform, new object[] { scale }); }
        catch (Exception e) { Note("scale", "Inferno: couldn't resize Mithrix's pillar ghost: " + (e.InnerException ?? e).Message); }
    }

    /// <summary>Null, or a UnityEngine.Object that has been destroyed.</summary>
    public static bool IsMissing(object o) => o == null || IsDestroyed(o);

    /// <summary>The orig_ delegate is about to be called, so the hook got that far.</summary>
    public static void OrigReached()
    {
        // Without a frame (a call outside Prefix) there is nothing to update.
        if (frames == null || frames.Count == 0) return;
        frames.Pop();
        frames.Push(true);
    }

    /// <summary>
    /// Created lazily because a ThreadStatic field initializer would only run on the first thread.
    /// </summary>
    static void Prefix() => (frames ?? (frames = new Stack<bool>())).Push(false);

    static Exception Finalizer(Exception __exception, object[] __args, MethodBase __originalMethod)
    {
        bool swallowed = false;
        try
        {
            // Pops on every call, success or not, so the stack stays balanced with Prefix.
            bool reached = frames != null && frames.Count > 0 && frames.Pop();
            // No exception returns null, and a stack overflow is passed on untouched.
            if (__exception == null || __exception is StackOverflowException) return __exception;
            // Only when the hook threw before reaching orig, is marked, and got an orig delegate
            // plus one argument does it run orig with that argument; returning null makes Harmony
            // drop the hook's exception.
            if (!reached && __originalMethod != null && marked.Contains(Key(__originalMethod)) &&
                __args != null && __args.Length >= 2 && __args[0] is Delegate orig)
            {
                Note(Key(__originalMethod), $"Inferno: Hooks.{__originalMethod.Name} crashed before Mithrix's slam started, started it anyway (shown once): {__exception}");
                // Set before DynamicInvoke so that if orig itself throws, the catch below returns
                // orig's exception and not the hook's.
                swallowed = true;
                orig.DynamicInvoke(__args[1]);
                return null;
            }
            NotePassThrough(__originalMethod, __exception);
            return __exception;
        }
        catch (TargetInvocationException te) when (te.InnerException != null) { return te.InnerException; }
        catch (Exception newOne) { return swallowed ? newOne : __exception; }
    }

    /// <summary>Logs the first few exceptions per throw site that pass through a slam hook
    /// unchanged.</summary>
    static readonly Dictionary<string, int> passed = new Dictionary<string, int>();
    static void NotePassThrough(MethodBase hook, Exception e)
    {
        try
        {
            // Frame 0 of the exception's trace is the throw site, e.g. key
            // "System.NullReferenceException @ Some.Type.Method".
            var st = new StackTrace(e, false);
            var at = st.FrameCount > 0 ? st.GetFrame(0).GetMethod() : null;
            string key = e.GetType().FullName + " @ " + (at?.DeclaringType?.FullName ?? "?") + "." + at?.Name;
            passed.TryGetValue(key, out int n); passed[key] = n + 1;
            // n is the count before this one, so counts 0 to 2 log and later ones are silent.
            if (n < 3) CompatShieldPatcher.Log.LogWarning(
                "Inferno: an error from Mithrix's slam below Inferno's hook passed through Hooks." + hook?.Name + "; " +
                $"the game's log will blame Inferno, the real source is below (#{n + 1} from this site; first 3 shown): {e}");
        }
        catch { }
    }

    static void Note(string key, string message)
    {
        // HashSet.Add returns false for a key already seen, so the message is skipped.
        if (noted.Add(key)) CompatShieldPatcher.Log.LogInfo(message);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool IsDestroyed(object o) => o is UnityEngine.Object u && !u;

    [MethodImpl(MethodImplOptions.NoInlining)]
    static object LoadFromAddress(object address) =>
        address is AssetReference r && r.RuntimeKeyIsValid()
            ? Addressables.LoadAssetAsync<GameObject>(r.RuntimeKey).WaitForCompletion()
            : null;
}
}
