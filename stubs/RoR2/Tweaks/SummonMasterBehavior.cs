// Stand-in for the game's summon interactable (RoR2.SummonMasterBehavior): on a broken drone, the
// master it summons.
using UnityEngine;

namespace RoR2
{
    public partial class SummonMasterBehavior : MonoBehaviour
    {
        public GameObject masterPrefab;
    }
}
