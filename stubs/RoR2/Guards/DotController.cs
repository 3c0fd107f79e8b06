// Stand-in for the game's RoR2.DotController: the damage-over-time stacks on one victim, each of
// which hits it every physics tick until its time runs out.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class DotController : MonoBehaviour
    {
        public enum DotIndex { None = -1, Bleed, Burn, Count }

        private class DotStack
        {
            public DotIndex dotIndex;
            public GameObject attackerObject;
            public float damage;
            public float timer;
        }

        public GameObject victimObject;
        private readonly List<DotStack> dotStackList = new List<DotStack>();

        public HealthComponent victimHealthComponent => victimObject ? victimObject.GetComponent<HealthComponent>() : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddDot(GameObject attackerObject, float duration, DotIndex dotIndex, float damage) =>
            dotStackList.Add(new DotStack { dotIndex = dotIndex, attackerObject = attackerObject, damage = damage, timer = duration });

        public bool HasDotActive(DotIndex dotIndex) => dotStackList.Exists(s => s.dotIndex == dotIndex);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            for (var dotIndex = (DotIndex)0; dotIndex < DotIndex.Count; dotIndex++)
                EvaluateDotStacksForType(dotIndex, Time.fixedDeltaTime, out _);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EvaluateDotStacksForType(DotIndex dotIndex, float dt, out int remainingActive)
        {
            remainingActive = 0;
            for (int i = dotStackList.Count - 1; i >= 0; i--)
            {
                DotStack dotStack = dotStackList[i];
                if (dotStack.dotIndex != dotIndex) continue;
                DamageInfo damageInfo = new DamageInfo();
                damageInfo.attacker = dotStack.attackerObject;
                damageInfo.inflictor = gameObject;
                damageInfo.damage = dotStack.damage;
                // This stub deals each stack's full damage on every physics tick, while the game's
                // DotController deals damage once per interval set for each dot type.
                victimHealthComponent.TakeDamage(damageInfo);
                dotStack.timer -= dt;
                if (dotStack.timer <= 0f) dotStackList.RemoveAt(i);
                else remainingActive++;
            }
        }
    }
}
