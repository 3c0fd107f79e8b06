// Stand-in for the game's RoR2.HealthComponent: the armour step of game 1.5.0's damage code, the
// method Bubbets Items' two damage IL hooks edit.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class HealthComponent : MonoBehaviour
    {
        // A hit's damage after a crit and the body's armour, never below 1.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float DamageAfterArmor(float damage, bool crit)
        {
            CharacterBody body = GetComponent<CharacterBody>();
            float num = damage;
            if (crit) num = damage * 2f;
            float armor = body.armor;
            num = Mathf.Max(num * 100f / (100f + Mathf.Max(armor, 0f)), 1f);
            return num;
        }
    }
}
