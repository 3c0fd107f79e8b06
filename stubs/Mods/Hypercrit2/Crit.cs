// Stand-in for Hypercrit2's crit count (NotHypercrit.Crit): each full 100% of crit chance is one
// crit, and the body's own crit stat adds the rest; a hit without a body throws.
using System;
using System.Runtime.CompilerServices;
using RoR2;

namespace NotHypercrit
{
    public static class Crit
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float GetEffectiveCount(float chance, CharacterBody body, bool rollRest)
        {
            if (chance < 0f) throw new ArgumentOutOfRangeException(nameof(chance), "crit chance below zero");
            float count = (float)Math.Floor(chance / 100f);
            if (rollRest) count += body.crit / 100f;
            return count;
        }
    }
}
