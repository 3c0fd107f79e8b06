// Stand-in for the game's RoR2.HealthComponent: healing, and the body's regeneration, which heals
// it every physics tick.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class HealthComponent : MonoBehaviour
    {
        private void FixedUpdate()
        {
            var regenerating = body;
            if (regenerating && regenerating.regen > 0f) Heal(regenerating.regen * Time.fixedDeltaTime, default(ProcChainMask), false);
        }

        // Heals up to full health and returns what it healed; the dead heal nothing.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            health = Math.Min(fullHealth, health + amount);
            return health - before;
        }
    }
}
