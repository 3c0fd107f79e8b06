// Stand-in for Multitudes (its plug-in and SnoresvilleMultitudes.MultitudesNoPriceScale): as it
// loads it hooks the directors' spawns, and each spawn gets a copy, spawned on the request's team
// with no regard to how many are alive.
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;

namespace SnoresvilleMultitudes
{
    public class MultitudesPlugin : BaseUnityPlugin
    {
        private void Awake() => new Hook(typeof(DirectorCore).GetMethod("TrySpawnObject"),
            (Func<Func<DirectorCore, DirectorSpawnRequest, GameObject>, DirectorCore, DirectorSpawnRequest, GameObject>)MultitudesNoPriceScale.TrySpawnObject);
    }

    public static class MultitudesNoPriceScale
    {
        internal static GameObject TrySpawnObject(Func<DirectorCore, DirectorSpawnRequest, GameObject> orig, DirectorCore self, DirectorSpawnRequest directorSpawnRequest)
        {
            var spawned = orig(self, directorSpawnRequest);
            if (spawned) SpawnDuplicate(directorSpawnRequest);
            return spawned;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject SpawnDuplicate(DirectorSpawnRequest request)
        {
            var copy = new GameObject("MultitudesCopy");
            copy.AddComponent<TeamComponent>().teamIndex = request.teamIndexOverride ?? TeamIndex.Monster;
            return copy;
        }
    }
}
