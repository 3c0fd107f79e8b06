// Stand-in for the game's RoR2.HealthComponent: a hit goes in through TakeDamage and is dealt by
// TakeDamageProcess, which then runs what reacts to it (on-hit and on-death effects), and those
// may hit someone else from inside this hit.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class HealthComponent : MonoBehaviour
    {
        // What reacts to a hit, from inside it: item and mod effects hang off this.
        public static event Action<HealthComponent, DamageInfo> onDamageTaken;

        public float health = 100f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo) => TakeDamageProcess(damageInfo);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TakeDamageProcess(DamageInfo damageInfo)
        {
            health -= damageInfo.damage;
            onDamageTaken?.Invoke(this, damageInfo);
        }
    }
}
