// Stand-in for the game's character body (RoR2.CharacterBody): the stats a body prefab carries.
using UnityEngine;

namespace RoR2
{
    public partial class CharacterBody : MonoBehaviour
    {
        public float baseMaxHealth;
        public float levelMaxHealth;
        public float baseAttackSpeed;
        public float levelAttackSpeed;
        public bool isChampion;
    }
}
