// Stand-in for MonoMod.RuntimeDetour: Hook and ILHook, as other mods install them on game
// methods. Each Hook announces itself through the static OnDetour event before it applies.
using System;
using System.Reflection;
using MonoMod.Cil;

namespace MonoMod.RuntimeDetour
{
    public class Hook : IDisposable
    {
        // Raised by every new Hook with the hook, the method it detours, the method it sends
        // calls to and that method's target; a handler returning false cancels the hook.
        public static event Func<Hook, MethodBase, MethodBase, object, bool> OnDetour;

        public MethodBase Method { get; }
        public MethodBase Target { get; }
        public bool IsApplied { get; private set; }

        public Hook(MethodBase from, MethodInfo to) : this(from, to, null) { }

        public Hook(MethodBase from, Delegate to) : this(from, to.Method, to.Target) { }

        private Hook(MethodBase from, MethodInfo to, object target)
        {
            Method = from;
            Target = to;
            foreach (Func<Hook, MethodBase, MethodBase, object, bool> handler in OnDetour?.GetInvocationList() ?? new Delegate[0])
                if (!handler(this, from, to, target)) return;
            IsApplied = true;
        }

        public void Dispose() => IsApplied = false;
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
