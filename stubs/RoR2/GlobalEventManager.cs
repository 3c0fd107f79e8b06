// Stand-in for the game's RoR2.GlobalEventManager: the instance whose on-hit methods every attack
// calls after its damage (there are no items here, so a hit sets nothing off), the server's
// damage-dealt and character-death events, and the on-kill fire blast (ProcIgniteOnKill), which
// sets off a blast of its own for every enemy it kills, from inside itself.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;

        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathServer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable() => instance = this;

        public static void ServerDamageDealt(DamageReport damageReport) => onServerDamageDealt?.Invoke(damageReport);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCharacterDeath(DamageReport damageReport) => onCharacterDeathServer?.Invoke(damageReport);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }

        // A blast of damage per stack around the victim; each living one it kills sets off the same.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ProcIgniteOnKill(float damage, int igniteOnKillCount, HealthComponent victim, float radius)
        {
            foreach (var target in UnityEngine.Object.FindObjectsOfType<HealthComponent>())
            {
                if (target == victim || target.health <= 0f
                    || Vector3.Distance(target.transform.position, victim.transform.position) > radius) continue;
                target.TakeDamage(new DamageInfo { damage = damage * igniteOnKillCount });
                if (target.health <= 0f) ProcIgniteOnKill(damage, igniteOnKillCount, target, radius);
            }
        }
    }
}
