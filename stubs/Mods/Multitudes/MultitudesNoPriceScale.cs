// Stand-in for Multitudes (SnoresvilleMultitudes.MultitudesNoPriceScale): each spawn gets copies,
// spawned on the request's team with no regard to how many are alive.
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace SnoresvilleMultitudes
{
    public static class MultitudesNoPriceScale
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject SpawnDuplicate(DirectorSpawnRequest request)
        {
            var copy = new GameObject("MultitudesCopy");
            copy.AddComponent<TeamComponent>().teamIndex = request.teamIndexOverride ?? TeamIndex.Monster;
            return copy;
        }
    }
}
