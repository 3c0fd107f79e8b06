// Stand-in for the game's RoR2.CharacterBody: the armour the damage code reads.
using UnityEngine;

namespace RoR2
{
    public partial class CharacterBody : MonoBehaviour
    {
        public float armor { get; set; }
    }
}
