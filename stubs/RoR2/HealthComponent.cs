// Stand-in for the game's RoR2.HealthComponent: a character's health. A hit goes in through
// TakeDamage and is dealt by TakeDamageProcess through the attacker's Focus Crystals
// (NearbyDamageBonus) and the body's armor (DamageAfterArmor; one with no body throws on every
// hit); then the server's damage report goes out, what reacts to the hit runs (on-hit
// and on-death effects, which may hit someone else from inside this hit), and a character left
// with no health dies.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class HealthComponent : MonoBehaviour
    {
        // What reacts to a hit, from inside it: item and mod effects hang off this.
        public static event Action<HealthComponent, DamageInfo> onDamageTaken;

        public CharacterBody body => GetComponent<CharacterBody>();
        public float health = 100f;
        public float fullHealth = 100f;

        public float fullCombinedHealth => fullHealth;
        public bool alive => health > 0f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo) => TakeDamageProcess(damageInfo);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (!alive) return;
            float before = health;
            float damage = damageInfo.damage;
            CharacterBody attacker = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            if (attacker && attacker.inventory) damage = NearbyDamageBonus(attacker.inventory, damage, Vector3.Distance(attacker.corePosition, body.corePosition));
            float dealt = DamageAfterArmor(damage, damageInfo.crit);
            health = Math.Max(0f, health - dealt);
            var damageReport = new DamageReport(damageInfo, this, dealt, before);
            GlobalEventManager.ServerDamageDealt(damageReport);
            onDamageTaken?.Invoke(this, damageInfo);
            if (!alive) GlobalEventManager.instance.OnCharacterDeath(damageReport);
        }
    }
}
