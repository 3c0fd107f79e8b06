// Stand-in for R2API's RecalculateStatsAPI: the arguments a stat hook adds its bonuses to. Of
// the cooldown pools, cooldownMultAdd lengthens every skill's cooldown and
// allSkills.cooldownReductionMultAdd shortens it.
namespace R2API
{
    public static class RecalculateStatsAPI
    {
        public class StatHookEventArgs
        {
            public float cooldownMultAdd;
            public SkillSlotStats allSkills;
        }

        public struct SkillSlotStats
        {
            public float cooldownReductionMultAdd;
        }
    }
}
