// Stand-in for the game's Mithrix hammer slam state (EntityStates.BrotherMonster.WeaponSlam):
// entering it starts the slam, which raises a pillar from the pillar projectile prefab.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EntityStates.BrotherMonster
{
    public partial class WeaponSlam
    {
        public static float baseDuration = 3.5f;
        public static GameObject pillarProjectilePrefab;

        public float duration;
        public GameObject pillar;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnter()
        {
            duration = baseDuration;
            if (pillarProjectilePrefab) pillar = Object.Instantiate(pillarProjectilePrefab);
        }
    }
}
