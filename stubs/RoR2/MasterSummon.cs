// Stand-in for the game's summon (RoR2.MasterSummon): makes a master of masterPrefab on the
// override team or the summoner's, with its body, unless that team is at its soft limit and the
// summon doesn't ignore it.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public GameObject summonerBodyObject;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public CharacterMaster Perform()
        {
            var team = teamIndexOverride ?? TeamComponent.GetObjectTeam(summonerBodyObject);
            var def = TeamCatalog.GetTeamDef(team);
            if (!ignoreTeamMemberLimit && def != null && TeamComponent.GetTeamMembers(team).Count >= def.softCharacterLimit) return null;
            var master = Object.Instantiate(masterPrefab).GetComponent<CharacterMaster>();
            master.teamIndex = team;
            master.SpawnBody(position);
            return master;
        }
    }
}
