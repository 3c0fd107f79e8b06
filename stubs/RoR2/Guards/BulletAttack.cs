// Stand-in for the game's RoR2.BulletAttack: a bullet hits the characters within maxDistance of
// its origin, nearest first, until the hit callback says it stops.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class BulletAttack
    {
        public GameObject owner;
        public GameObject weapon;
        public float damage;
        public Vector3 origin;
        public float maxDistance;
        public bool pierce;

        public struct BulletHit
        {
            public HealthComponent healthComponent;
            public float distance;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire()
        {
            var hits = Object.FindObjectsOfType<HealthComponent>()
                .Select(h => new BulletHit { healthComponent = h, distance = Vector3.Distance(h.transform.position, origin) })
                .Where(h => h.distance <= maxDistance).OrderBy(h => h.distance).ToArray();
            for (int i = 0; i < hits.Length; i++)
                if (DefaultHitCallbackImplementation(this, ref hits[i])) break;
        }

        // Damages what the bullet hit and tells Fire whether the bullet stops there.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool DefaultHitCallbackImplementation(BulletAttack bulletAttack, ref BulletHit hitInfo)
        {
            DamageInfo damageInfo = new DamageInfo();
            damageInfo.attacker = bulletAttack.owner;
            damageInfo.inflictor = bulletAttack.weapon;
            damageInfo.damage = bulletAttack.damage;
            HealthComponent healthComponent = hitInfo.healthComponent;
            if (healthComponent)
            {
                healthComponent.TakeDamage(damageInfo);
                GlobalEventManager.instance.OnHitEnemy(damageInfo, healthComponent.gameObject);
            }
            return !bulletAttack.pierce;
        }
    }
}
