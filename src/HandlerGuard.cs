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
    /// Wraps the whole body of a mod's handler method in try/catch, so an exception of the given type it throws is
    /// caught and logged once by <see cref="Caught"/> instead of aborting the event that called it.
    /// Same contract as <see cref="AfterOrigGuard"/>: void methods only, one rule per method, and a method that can't be
    /// wrapped is logged with the reason and left alone.
    /// </summary>
    public static class HandlerGuard
    {
        private const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// Keyed by declaring type and method name, so overloads share one rule. Apply takes the
        /// first method with that name.
        /// </summary>
        private static readonly Dictionary<string, (Type exception, string note)> guarded = new Dictionary<string, (Type, string)>();
        private static readonly HashSet<string> noted = new HashSet<string>();
        /// <summary>
        /// Set by Transpiler during h.Patch, and null means the body was wrapped. Apply presets it,
        /// so it stays non-null if the transpiler never runs.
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
                    CompatShieldPatcher.Log.LogWarning("Handler guard: " + typeName + "." + methodName + " not found, not applied");
                    return;
                }

                // The rule must be stored before Patch, since Transpiler looks it up by the same
                // key.
                guarded[Key(original)] = (exception, note);
                why = "unexpected IL";
                h.Patch(original, transpiler: new HarmonyMethod(typeof(HandlerGuard).GetMethod(nameof(Transpiler), BindingFlags.NonPublic | BindingFlags.Static)));
                if (why == null)
                    CompatShieldPatcher.Log.LogInfo("Handler guard: " + typeName + "." + methodName + " can no longer abort the event it handles");
                else CompatShieldPatcher.Log.LogWarning("Handler guard: " + why + " in " + typeName + "." + methodName + ", guard inactive");
            }
            catch (Exception e)
            {
                CompatShieldPatcher.Log.LogError("Handler guard for " + typeName + "." + methodName + " failed to apply: " + e);
            }
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase __originalMethod)
        {
            var code = instructions.ToList();
            // Without a rule the IL is returned as it came.
            if (__originalMethod == null || !guarded.TryGetValue(Key(__originalMethod), out var rule)) { why = "not a guarded method"; return code; }

            // Start 0 puts the whole body in the try.
            why = CatchWrap.Wrap(code, 0, generator, __originalMethod, rule.exception, Key(__originalMethod),
                                 typeof(HandlerGuard).GetMethod(nameof(Caught), BindingFlags.Public | BindingFlags.Static));
            return code;
        }

        /// <summary>Called from the injected catch; logs which guard fired, once.</summary>
        public static void Caught(Exception e, string key)
        {
            try
            {
                // The injected catch passes the exception and the key, so the (Exception, string)
                // signature must stay. noted.Add runs first, so a key is marked even when no rule
                // matches it.
                if (noted.Add(key) && guarded.TryGetValue(key, out var rule))
                    CompatShieldPatcher.Log.LogInfo("Handler guard: " + rule.note + " (shown once)");
            }
            catch { /* the guard must never become the thing that breaks things */ }
        }
    }
}
