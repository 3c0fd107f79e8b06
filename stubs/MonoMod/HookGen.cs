// Stand-in for MonoMod.RuntimeDetour.HookGen's HookEndpointManager: what the generated On.*
// hook events call. Each added handler becomes a Hook on the method; removing a handler undoes
// the latest Hook made for an equal delegate, and removing one that is not there does nothing.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private sealed class Entry
        {
            public MethodBase Method;
            public Delegate Handler;
            public Hook Hook;
        }

        private static readonly List<Entry> entries = new List<Entry>();

        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            var hook = new Hook(method, hookDelegate);
            lock (entries) entries.Add(new Entry { Method = method, Handler = hookDelegate, Hook = hook });
        }

        public static void Remove(MethodBase method, Delegate hookDelegate)
        {
            Entry found = null;
            lock (entries)
            {
                for (int i = entries.Count - 1; i >= 0 && found == null; i--)
                    if (entries[i].Method == method && Equals(entries[i].Handler, hookDelegate)) { found = entries[i]; entries.RemoveAt(i); }
            }
            if (found != null && found.Hook.IsApplied) found.Hook.Dispose();
        }
    }
}
