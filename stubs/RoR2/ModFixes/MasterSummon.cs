// Stand-in for the game's summons (RoR2.MasterSummon, RoR2.DirectorSpawnRequest): a summon spawns
// a copy of its master unless the team already has as many members alive as its soft limit.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class MasterSummon
    {
        public GameObject masterPrefab;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public CharacterMaster Perform()
        {
            var team = teamIndexOverride ?? TeamIndex.Monster;
            if (!ignoreTeamMemberLimit && TeamComponent.GetTeamMembers(team).Count >= TeamCatalog.GetTeamDef(team).softCharacterLimit) return null;
            return Object.Instantiate(masterPrefab).GetComponent<CharacterMaster>();
        }
    }

    public partial class DirectorSpawnRequest
    {
        public TeamIndex? teamIndexOverride;
    }
}
