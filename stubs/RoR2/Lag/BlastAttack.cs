// Stand-in for the game's RoR2.BlastAttack: Fire finds every HealthComponent within the radius and
// HandleHits deals the hits, running after each one what reacts to it (which may fire another
// blast from inside this one).
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class BlastAttack
    {
        // What reacts to a blast's hit, from inside the blast: item and mod effects hang off this.
        public static event Action<BlastAttack, HitPoint> onHit;

        public GameObject attacker;
        public Vector3 position;
        public float radius;
        public float baseDamage;

        public struct HitPoint
        {
            public HealthComponent healthComponent;
        }

        public void Fire() => HandleHits(UnityEngine.Object.FindObjectsOfType<HealthComponent>()
            .Where(h => Vector3.Distance(h.transform.position, position) <= radius)
            .Select(h => new HitPoint { healthComponent = h }).ToArray());

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleHits(HitPoint[] hitPoints)
        {
            foreach (var hit in hitPoints)
            {
                hit.healthComponent.TakeDamage(new DamageInfo { damage = baseDamage });
                onHit?.Invoke(this, hit);
            }
        }
    }
}
