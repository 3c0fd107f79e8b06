// Stand-in for the game's character body (RoR2.CharacterBody): the master that spawned it.
using UnityEngine;

namespace RoR2
{
    public partial class CharacterBody : MonoBehaviour
    {
        public GameObject masterObject { get; set; }

        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
    }
}
