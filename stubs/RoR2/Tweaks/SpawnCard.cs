// Stand-in for the game's spawn card (RoR2.SpawnCard): the prefab a card spawns.
using UnityEngine;

namespace RoR2
{
    public partial class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
    }
}
