using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;

namespace CompatShield
{
    /// <summary>
    /// Wraps everything after the first orig delegate call in a mod's hook method in try/catch. An exception of the given
    /// type thrown by the hook's own code after the original has run is caught and logged once by <see cref="Caught"/>
    /// instead of propagating to the caller. Only void hooks whose orig returns nothing are handled; otherwise the reason is
    /// logged and the method is left unchanged.
    /// </summary>
    public static class AfterOrigGuard
    {
        private const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// Keyed by declaring type and method name, so overloads share one rule.
        /// </summary>
        private static readonly Dictionary<string, (Type exception, string note)> guarded = new Dictionary<string, (Type, string)>();
        private static readonly HashSet<string> noted = new HashSet<string>();
        /// <summary>
        /// Set by Transpiler during h.Patch, and null means the method was wrapped. Apply presets
        /// it, so it stays non-null if the transpiler never runs.
        /// </summary>
        private static string why;

        private static string Key(MethodBase m) => m.DeclaringType?.FullName + "::" + m.Name;

        public static void Apply(Harmony h, Assembly asm, string typeName, string methodName, Type exception, string note)
        {
            try
            {
                var original = asm.GetType(typeName)?.GetMethods(Any).FirstOrDefault(m => m.Name == methodName);
                if (original == null)
                {
                    CompatShieldPatcher.Log.LogWarning("After-orig guard: " + typeName + "." + methodName + " not found, not applied");
                    return;
                }

                // Stored before Patch so that Transpiler finds the rule.
                guarded[Key(original)] = (exception, note);
                why = "unexpected IL";
                h.Patch(original, transpiler: new HarmonyMethod(typeof(AfterOrigGuard).GetMethod(nameof(Transpiler), BindingFlags.NonPublic | BindingFlags.Static)));
                if (why == null)
                    CompatShieldPatcher.Log.LogInfo("After-orig guard: " + typeName + "." + methodName + " can no longer break the damage chain after it ran");
                else CompatShieldPatcher.Log.LogWarning("After-orig guard: " + why + " in " + typeName + "." + methodName + ", guard inactive");
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogError("After-orig guard for " + typeName + "." + methodName + " failed to apply: " + e);
            }
        }

        /// <summary>An Invoke call on a delegate type whose name starts with orig_, i.e. the hook calling the original.</summary>
        private static bool IsOrigInvoke(CodeInstruction ci) =>
            (ci.opcode == OpCodes.Callvirt || ci.opcode == OpCodes.Call)
            && ci.operand is MethodInfo m && m.Name == "Invoke" && m.DeclaringType != null
            && m.DeclaringType.Name.StartsWith("orig_");

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase __originalMethod)
        {
            var code = instructions.ToList();
            if (__originalMethod == null || !guarded.TryGetValue(Key(__originalMethod), out var rule)) { why = "not a guarded method"; return code; }

            // Only the first orig call counts. That call and everything before it stay outside the
            // try, so an exception from the original itself still propagates.
            int orig = code.FindIndex(IsOrigInvoke);
            if (orig < 0) { why = "no orig call found"; return code; }
            // A returned value would still be on the stack at orig + 1, and IL requires an empty
            // stack when a try block is entered.
            if (((MethodInfo)code[orig].operand).ReturnType != typeof(void)) { why = "an orig that returns a value"; return code; }

            // The catch returns from the hook, so the code after the failing instruction is
            // skipped.
            why = CatchWrap.Wrap(code, orig + 1, generator, __originalMethod, rule.exception, Key(__originalMethod),
                                 typeof(AfterOrigGuard).GetMethod(nameof(Caught), BindingFlags.Public | BindingFlags.Static));
            return code;
        }

        /// <summary>Called from the injected catch; logs which guard fired, once.</summary>
        public static void Caught(Exception e, string key)
        {
            try
            {
                // noted.Add runs first, so a key is marked even when no rule is found.
                if (noted.Add(key) && guarded.TryGetValue(key, out var rule))
                    CompatShieldPatcher.Log.LogInfo("After-orig guard: " + rule.note + " (shown once)");
            }
            catch { /* the guard must never become the thing that breaks things */ }
        }
    }
}
