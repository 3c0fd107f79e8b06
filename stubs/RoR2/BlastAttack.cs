// Stand-in for the game's RoR2.BlastAttack: a blast hits every character within its radius, one
// PerformDamageServer per target, running after each hit what reacts to it (which may fire
// another blast from inside this one).
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class BlastAttack
    {
        // What reacts to a blast's hit, from inside the blast: item and mod effects hang off this.
        public static event System.Action<BlastAttack, HitPoint> onHit;

        public GameObject attacker;
        public GameObject inflictor;
        public float baseDamage;
        public Vector3 position;
        public float radius;

        public struct HitPoint
        {
            public HealthComponent healthComponent;
        }

        public struct BlastAttackDamageInfo
        {
            public HealthComponent hitHealthComponent;
            public GameObject attacker;
            public GameObject inflictor;
            public float damage;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire() => HandleHits(Object.FindObjectsOfType<HealthComponent>()
            .Where(h => Vector3.Distance(h.transform.position, position) <= radius)
            .Select(h => new HitPoint { healthComponent = h }).ToArray());

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleHits(HitPoint[] hitPoints)
        {
            foreach (var hitPoint in hitPoints)
            {
                var info = new BlastAttackDamageInfo { hitHealthComponent = hitPoint.healthComponent, attacker = attacker, inflictor = inflictor, damage = baseDamage };
                PerformDamageServer(in info);
                onHit?.Invoke(this, hitPoint);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void PerformDamageServer(in BlastAttackDamageInfo blastAttackDamageInfo)
        {
            var damageInfo = new DamageInfo { attacker = blastAttackDamageInfo.attacker, inflictor = blastAttackDamageInfo.inflictor, damage = blastAttackDamageInfo.damage };
            blastAttackDamageInfo.hitHealthComponent.TakeDamage(damageInfo);
        }
    }
}
