// Stand-in for the game's director core (RoR2.DirectorCore) and the card a spawn request carries:
// where the directors' spawns go. A request's card becomes a master of the card's prefab, summoned
// with its body on the request's team (Monster when it names none), past the team's limit when the
// request says so (a boss).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public bool ignoreTeamMemberLimit;
    }

    public partial class DirectorCore : MonoBehaviour
    {
        // The spawned master's object, or null when the summon was refused.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject TrySpawnObject(DirectorSpawnRequest directorSpawnRequest)
        {
            var master = new MasterSummon
            {
                masterPrefab = directorSpawnRequest.spawnCard.prefab,
                teamIndexOverride = directorSpawnRequest.teamIndexOverride ?? TeamIndex.Monster,
                ignoreTeamMemberLimit = directorSpawnRequest.ignoreTeamMemberLimit,
            }.Perform();
            return master ? master.gameObject : null;
        }
    }
}
