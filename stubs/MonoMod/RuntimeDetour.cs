// Stand-in for MonoMod.RuntimeDetour: Hook and ILHook, as other mods install them on game
// methods. Each Hook announces itself through the static OnDetour event, then sends every call
// of its method to its target, with an orig delegate that runs the next hook inward or, last, the
// method's own body. Harmony does the detouring here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using HarmonyLib;
using MonoMod.Cil;

namespace MonoMod.RuntimeDetour
{
    public class Hook : IDisposable
    {
        // Raised by every new Hook with the hook, the method it detours, the method it sends
        // calls to and that method's target; a handler returning false cancels the hook.
        public static event Func<Hook, MethodBase, MethodBase, object, bool> OnDetour;

        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour");
        private static readonly Dictionary<MethodBase, List<Hook>> chains = new Dictionary<MethodBase, List<Hook>>();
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
                if (!chains.TryGetValue(Method, out var chain))
                {
                    chains[Method] = chain = new List<Hook>();
                    var returns = Method is MethodInfo m && m.ReturnType != typeof(void);
                    harmony.Patch(Method, prefix: new HarmonyMethod(typeof(Hook).GetMethod(returns ? nameof(Prefix) : nameof(VoidPrefix), BindingFlags.NonPublic | BindingFlags.Static)));
                }
                chain.Add(this);
            }
            IsApplied = true;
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

        // The newest hook runs first.
        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args, ref object __result)
        {
            Hook[] chain;
            lock (chains) chain = chains[__originalMethod].ToArray();
            if (chain.Length == 0) return true;
            var all = __originalMethod.IsStatic ? __args : new[] { __instance }.Concat(__args).ToArray();
            __result = chain[chain.Length - 1].Run(all);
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
            MethodInfo copy;
            lock (originals)
                if (!originals.TryGetValue(method, out copy))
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
        public MethodBase Method { get; }
        public ILContext.Manipulator Manipulator { get; }
        public bool IsApplied { get; private set; }

        public ILHook(MethodBase from, ILContext.Manipulator manipulator)
        {
            Method = from;
            Manipulator = manipulator;
            IsApplied = true;
        }

        public void Dispose() => IsApplied = false;
    }
}
