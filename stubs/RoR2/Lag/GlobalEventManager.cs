// Stand-in for the game's RoR2.GlobalEventManager: the on-kill fire blast (ProcIgniteOnKill),
// which sets off a blast of its own for every enemy it kills, from inside itself.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class GlobalEventManager
    {
        // A blast of damage per stack around the victim; each living one it kills sets off the same.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ProcIgniteOnKill(float damage, int igniteOnKillCount, HealthComponent victim, float radius)
        {
            foreach (var target in Object.FindObjectsOfType<HealthComponent>())
            {
                if (target == victim || target.health <= 0f
                    || Vector3.Distance(target.transform.position, victim.transform.position) > radius) continue;
                target.TakeDamage(new DamageInfo { damage = damage * igniteOnKillCount });
                if (target.health <= 0f) ProcIgniteOnKill(damage, igniteOnKillCount, target, radius);
            }
        }
    }
}
