// Stand-in for the game's damage report (RoR2.DamageReport): one hit as the server tells it,
// worked out from the hit and its victim, with the masters of both bodies.
using UnityEngine;

namespace RoR2
{
    public partial class DamageReport
    {
        public HealthComponent victim;
        public CharacterBody victimBody;
        public DamageInfo damageInfo;
        public GameObject attacker;
        public CharacterBody attackerBody;
        public TeamIndex attackerTeamIndex = TeamIndex.None;
        public CharacterMaster attackerOwnerMaster; // only minions have an owner; the stand-in has none
        public DotController.DotIndex dotType;
        public float damageDealt;
        public float combinedHealthBeforeDamage;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            victimBody = victim.body;
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            victimMaster = victimBody ? victimBody.master : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            var team = attacker ? attacker.GetComponent<TeamComponent>() : null;
            if (team) attackerTeamIndex = team.teamIndex;
            dotType = damageInfo.dotIndex;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
        }
    }
}
