// Stand-in for MonoMod.RuntimeDetour.HookGen's HookEndpointManager: what the generated On.* and
// IL.* hook events call. Each added handler becomes a Hook (an ILHook for a manipulator) on the
// method; removing a handler undoes the latest one made for an equal delegate, and removing one
// that is not there does nothing.
using System;
using System.Collections.Generic;
using System.Reflection;
using MonoMod.Cil;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private sealed class Entry
        {
            public MethodBase Method;
            public Delegate Handler;
            public IDisposable Hook;
        }

        private static readonly List<Entry> entries = new List<Entry>();

        public static void Add(MethodBase method, Delegate hookDelegate) => Keep(method, hookDelegate, new Hook(method, hookDelegate));

        public static void Modify(MethodBase method, Delegate callback) => Keep(method, callback, new ILHook(method, (ILContext.Manipulator)callback));

        public static void Unmodify(MethodBase method, Delegate callback) => Remove(method, callback);

        private static void Keep(MethodBase method, Delegate handler, IDisposable hook)
        {
            lock (entries) entries.Add(new Entry { Method = method, Handler = handler, Hook = hook });
        }

        public static void Remove(MethodBase method, Delegate hookDelegate)
        {
            Entry found = null;
            lock (entries)
            {
                for (int i = entries.Count - 1; i >= 0 && found == null; i--)
                    if (entries[i].Method == method && Equals(entries[i].Handler, hookDelegate)) { found = entries[i]; entries.RemoveAt(i); }
            }
            found?.Hook.Dispose();
        }
    }
}
