// Stand-in for the game's helpers (RoR2.Util): a percent roll, with luck.
using System;

namespace RoR2
{
    public static partial class Util
    {
        private static readonly Random rollRng = new Random(0);

        // Each point of luck rolls once more and keeps the better result (bad luck, the worse).
        public static bool CheckRoll(float percentChance, float luck = 0f, CharacterMaster effectOriginMaster = null)
        {
            if (percentChance <= 0f) return false;
            bool hit = Roll(percentChance);
            for (int i = 0; i < (int)Math.Abs(luck); i++) hit = luck > 0f ? hit || Roll(percentChance) : hit && Roll(percentChance);
            return hit;
        }

        private static bool Roll(float percentChance) => rollRng.NextDouble() * 100.0 < percentChance;
    }
}
