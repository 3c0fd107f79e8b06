// Stand-in for the game's RoR2.GlobalEventManager: the one instance whose on-hit methods every
// attack calls after its damage. There are no items here, so a hit sets nothing off.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable() => instance = this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDisable()
        {
            if (instance == this) instance = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
    }
}
