// Stand-in for the game's character master (RoR2.CharacterMaster): the controller of a body,
// with its team and luck, which spawns a body of its bodyPrefab on that team, as its master.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex;
        public float luck;
        private GameObject bodyInstance;

        public GameObject GetBodyObject() => bodyInstance;

        public void SpawnBody(Vector3 position)
        {
            bodyInstance = Object.Instantiate(bodyPrefab);
            bodyInstance.transform.position = position;
            var body = bodyInstance.GetComponent<CharacterBody>();
            if (body) body.masterObject = gameObject;
            var team = bodyInstance.GetComponent<TeamComponent>();
            if (team) team.teamIndex = teamIndex;
        }

        // The body spawned where the master stands, as death effects spawn theirs.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnBodyHere() => SpawnBody(transform.position);
    }
}
