// Stand-in for the game's health (RoR2.HealthComponent): a hit takes health, the server's
// damage report goes out, and a body left with none dies.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class HealthComponent : MonoBehaviour
    {
        public float health;

        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullCombinedHealth => body.maxHealth;
        public bool alive => health > 0f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo) => TakeDamageProcess(damageInfo);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (!alive) return;
            float before = health;
            health = Math.Max(0f, health - damageInfo.damage);
            var damageReport = new DamageReport(damageInfo, this, damageInfo.damage, before);
            GlobalEventManager.ServerDamageDealt(damageReport);
            if (!alive) GlobalEventManager.instance.OnCharacterDeath(damageReport);
        }
    }
}
