// Stand-in for MonoMod.RuntimeDetour: Hook and ILHook, as other mods install them on game
// methods. Each Hook announces itself through the static OnDetour event, then sends every call
// of its method to its target, with an orig delegate that runs the next hook inward or, last, the
// method's own body. Each ILHook edits a copy of that body, which then stands in for it. Harmony
// does the detouring here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using HarmonyLib;
using MonoMod.Cil;
using MonoMod.Utils;

namespace MonoMod.RuntimeDetour
{
    public class Hook : IDisposable
    {
        // Raised by every new Hook with the hook, the method it detours, the method it sends
        // calls to and that method's target; a handler returning false cancels the hook.
        public static event Func<Hook, MethodBase, MethodBase, object, bool> OnDetour;

        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour");
        private static readonly Dictionary<MethodBase, List<Hook>> chains = new Dictionary<MethodBase, List<Hook>>();
        private static readonly HashSet<MethodBase> routed = new HashSet<MethodBase>();
        // Copies of the hooked methods' own bodies, without any patch or hook, for the last orig.
        private static readonly Dictionary<MethodBase, MethodInfo> originals = new Dictionary<MethodBase, MethodInfo>();
        private static readonly ModuleBuilder module = AssemblyBuilder.DefineDynamicAssembly(
            new AssemblyName("HookOriginals"), AssemblyBuilderAccess.Run).DefineDynamicModule("HookOriginals");

        public MethodBase Method { get; }
        public MethodBase Target { get; }
        private readonly object target;
        // Made once: the orig delegate the target gets, which runs the next hook inward.
        private Delegate orig;
        public bool IsApplied { get; private set; }

        public Hook(MethodBase from, MethodInfo to) : this(from, to, null) { }

        public Hook(MethodBase from, Delegate to) : this(from, to.Method, to.Target) { }

        private Hook(MethodBase from, MethodInfo to, object target)
        {
            Method = from;
            Target = to;
            this.target = target;
            foreach (Func<Hook, MethodBase, MethodBase, object, bool> handler in OnDetour?.GetInvocationList() ?? new Delegate[0])
                if (!handler(this, from, to, target)) return;
            Apply();
        }

        public void Apply()
        {
            if (IsApplied) return;
            orig = orig ?? Orig(Target.GetParameters()[0].ParameterType, Next);
            lock (chains)
            {
                if (!chains.TryGetValue(Method, out var chain)) chains[Method] = chain = new List<Hook>();
                chain.Add(this);
            }
            Route(Method);
            IsApplied = true;
        }

        // Sends the method's calls through Prefix, once for each method. Prefix comes last, so the
        // other Harmony patches on the method stay in force around the call it makes.
        internal static void Route(MethodBase method)
        {
            lock (routed) if (!routed.Add(method)) return;
            var returns = method is MethodInfo m && m.ReturnType != typeof(void);
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(Hook).GetMethod(returns ? nameof(Prefix) : nameof(VoidPrefix), BindingFlags.NonPublic | BindingFlags.Static), Priority.Last));
        }

        public void Undo()
        {
            lock (chains) chains[Method].Remove(this);
            IsApplied = false;
        }

        public void Dispose() => Undo();

        private static bool VoidPrefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            object result = null;
            return Prefix(__originalMethod, __instance, __args, ref result);
        }

        // The newest hook runs first; with no hook, the body the IL hooks made, if any.
        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args, ref object __result)
        {
            Hook[] chain;
            lock (chains) chain = chains.TryGetValue(__originalMethod, out var hooks) ? hooks.ToArray() : new Hook[0];
            if (chain.Length == 0 && ILHook.Made(__originalMethod) == null) return true;
            var all = __originalMethod.IsStatic ? __args : new[] { __instance }.Concat(__args).ToArray();
            __result = chain.Length > 0 ? chain[chain.Length - 1].Run(all) : Original(__originalMethod, all);
            return false;
        }

        private object Run(object[] args) => Invoke(Target, target, new object[] { orig }.Concat(args).ToArray());

        // The hook applied before this one, or last the method's own body.
        private object Next(object[] args)
        {
            Hook[] chain;
            lock (chains) chain = chains[Method].ToArray();
            int index = Array.IndexOf(chain, this);
            return index > 0 ? chain[index - 1].Run(args) : Original(Method, args);
        }

        private static object Original(MethodBase method, object[] args)
        {
            MethodInfo copy = ILHook.Made(method);
            lock (originals)
                if (copy == null && !originals.TryGetValue(method, out copy))
                {
                    // A static stand-in method of the same shape (the instance first), whose body
                    // Harmony replaces with the original's.
                    var types = (method.IsStatic ? new Type[0] : new[] { method.DeclaringType })
                        .Concat(method.GetParameters().Select(p => p.ParameterType)).ToArray();
                    var type = module.DefineType("Original" + originals.Count, TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
                    var stand = type.DefineMethod(method.Name, MethodAttributes.Public | MethodAttributes.Static,
                        (method as MethodInfo)?.ReturnType ?? typeof(void), types);
                    var il = stand.GetILGenerator();
                    il.Emit(OpCodes.Ldnull);
                    il.Emit(OpCodes.Throw);
                    originals[method] = copy = type.CreateType().GetMethod(method.Name);
                    Harmony.ReversePatch(method, new HarmonyMethod(copy));
                }
            return Invoke(copy, null, args);
        }

        private static object Invoke(MethodBase method, object self, object[] args)
        {
            try { return method.Invoke(self, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        // A delegate of the hook's orig type that hands its arguments on.
        private static Delegate Orig(Type type, Func<object[], object> next)
        {
            var invoke = type.GetMethod("Invoke");
            var ps = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            Expression call = Expression.Invoke(Expression.Constant(next),
                Expression.NewArrayInit(typeof(object), ps.Select(p => Expression.Convert(p, typeof(object)))));
            var body = invoke.ReturnType == typeof(void) ? call : Expression.Convert(call, invoke.ReturnType);
            return Expression.Lambda(type, body, ps).Compile();
        }
    }

    public class ILHook : IDisposable
    {
        // One IL-hooked method: its IL hooks in the order they came and, while the edited body is
        // in place, the method made from it.
        private sealed class Hooks
        {
            public readonly List<ILHook> Chain = new List<ILHook>();
            public MethodInfo Detour;
        }

        private static readonly Dictionary<MethodBase, Hooks> _Map = new Dictionary<MethodBase, Hooks>();

        public MethodBase Method { get; }
        public ILContext.Manipulator Manipulator { get; }
        public bool IsApplied { get; private set; }

        public ILHook(MethodBase from, ILContext.Manipulator manipulator)
        {
            Method = from;
            Manipulator = manipulator;
            Apply();
        }

        // A manipulator that throws leaves the hook out, and the exception goes to the caller.
        public void Apply()
        {
            if (IsApplied) return;
            lock (_Map)
            {
                if (!_Map.TryGetValue(Method, out var hooks)) _Map[Method] = hooks = new Hooks();
                hooks.Chain.Add(this);
            }
            IsApplied = true;
            try { Refresh(Method); }
            catch { Undo(); throw; }
        }

        public void Undo()
        {
            if (!IsApplied) return;
            lock (_Map) _Map[Method].Chain.Remove(this);
            IsApplied = false;
            Refresh(Method);
        }

        public void Dispose() => Undo();

        // Runs each applied manipulator in turn over a fresh copy of the method's own body, makes
        // the method from the result and sends the calls to it.
        private static void Refresh(MethodBase method)
        {
            Hooks hooks;
            ILHook[] chain;
            lock (_Map) chain = (hooks = _Map[method]).Chain.ToArray();
            MethodInfo made = null;
            if (chain.Length > 0)
                using (var dmd = new DynamicMethodDefinition(method))
                {
                    var il = new ILContext(dmd.Definition);
                    foreach (var hook in chain) il.Invoke(hook.Manipulator);
                    made = dmd.Generate();
                }
            hooks.Detour = made;
            Hook.Route(method);
        }

        // The method the IL hooks made for this one, or null.
        internal static MethodInfo Made(MethodBase method)
        {
            lock (_Map) return _Map.TryGetValue(method, out var hooks) ? hooks.Detour : null;
        }
    }
}
