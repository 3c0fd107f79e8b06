// Stand-in for the game's RoR2.OverlapAttack: a melee swing hits every character within its
// radius; PerformDamageServer pushes each one away, damages it and fires the on-hit methods.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class OverlapAttack
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public Vector3 position;
        public float radius;
        public Vector3 forceVector;

        public class OverlapAttackMessage
        {
            public GameObject attacker;
            public GameObject inflictor;
            public float damage;
            public Vector3 forceVector;
        }

        public struct OverlapInfo
        {
            public HealthComponent healthComponent;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire()
        {
            var hits = new List<OverlapInfo>();
            // This stub hits every HealthComponent within the radius, the attacker's own included,
            // with no team check. The game's OverlapAttack hits what overlaps its hit boxes, skips
            // its own team and hits each target once per attack.
            foreach (var h in Object.FindObjectsOfType<HealthComponent>())
                if (Vector3.Distance(h.transform.position, position) <= radius) hits.Add(new OverlapInfo { healthComponent = h });
            PerformDamageServer(new OverlapAttackMessage { attacker = attacker, inflictor = inflictor, damage = damage, forceVector = forceVector }, hits);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void PerformDamageServer(OverlapAttackMessage message, List<OverlapInfo> hitList)
        {
            for (int i = 0; i < hitList.Count; i++)
            {
                HealthComponent healthComponent = hitList[i].healthComponent;
                DamageInfo damageInfo = new DamageInfo();
                damageInfo.attacker = message.attacker;
                damageInfo.inflictor = message.inflictor;
                damageInfo.damage = message.damage;
                healthComponent.transform.position += message.forceVector;
                healthComponent.TakeDamage(damageInfo);
                GlobalEventManager.instance.OnHitEnemy(damageInfo, healthComponent.gameObject);
                GlobalEventManager.instance.OnHitAll(damageInfo, healthComponent.gameObject);
            }
        }
    }
}
