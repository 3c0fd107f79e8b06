// Stand-in for the game's skill (RoR2.GenericSkill): stocks used up by casts and given back one at
// a time by a recharge stopwatch that runs every physics tick, against the cooldown as the body's
// stats scale it.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class GenericSkill : MonoBehaviour
    {
        public int maxStock = 1;
        public int stock = 1;
        public float baseRechargeInterval = 1f;
        public float cooldownScale = 1f;

        public float finalRechargeInterval => baseRechargeInterval * cooldownScale;

        public float rechargeStopwatch { get; set; }

        public float cooldownRemaining => stock >= maxStock ? 0f : finalRechargeInterval - rechargeStopwatch;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DeductStock(int count) => stock = Math.Max(0, stock - count);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            if (stock >= maxStock) return;
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch < finalRechargeInterval) return;
            stock++;
            rechargeStopwatch = 0f;
        }
    }
}
