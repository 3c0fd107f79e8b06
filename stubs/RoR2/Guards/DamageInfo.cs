// Stand-in for the game's RoR2.DamageInfo: one hit, who dealt it and how much.
using UnityEngine;

namespace RoR2
{
    public partial class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
    }
}
