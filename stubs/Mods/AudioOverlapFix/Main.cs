// Stand-in for the AudioOverlapFix mod: it hooks the sound engine's PostEvent and drops an event
// posted again within 100 ms of itself, by name and by id. Stop_ events are dropped the same way,
// which is the fault that can leave a loop playing.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using MonoMod.RuntimeDetour;
using UnityEngine;

namespace AudioOverlapFix
{
    public class Main : BaseUnityPlugin
    {
        private static readonly Dictionary<uint, float> lastById = new Dictionary<uint, float>();

        private void Awake()
        {
            new Hook(typeof(AkSoundEngine).GetMethod("PostEvent", new[] { typeof(string), typeof(GameObject) }),
                (Func<Func<string, GameObject, uint>, string, GameObject, uint>)ByName);
            new Hook(typeof(AkSoundEngine).GetMethod("PostEvent", new[] { typeof(uint), typeof(GameObject) }),
                (Func<Func<uint, GameObject, uint>, uint, GameObject, uint>)ById);
        }

        private static uint ByName(Func<string, GameObject, uint> orig, string name, GameObject gameObject) =>
            SoundEnginePatcher.shouldPostEvent(name) ? orig(name, gameObject) : 0;

        private static uint ById(Func<uint, GameObject, uint> orig, uint id, GameObject gameObject) =>
            tryPlaySound(id) ? orig(id, gameObject) : 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool tryPlaySound(uint eventID) => SoundEnginePatcher.Throttle(lastById, eventID);
    }

    public static class SoundEnginePatcher
    {
        private static readonly Dictionary<string, float> lastByName = new Dictionary<string, float>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool shouldPostEvent(string eventName) => Throttle(lastByName, eventName);

        internal static bool Throttle<T>(Dictionary<T, float> last, T key)
        {
            if (last.TryGetValue(key, out var at) && Time.unscaledTime - at < 0.1f) return false;
            last[key] = Time.unscaledTime;
            return true;
        }
    }
}
