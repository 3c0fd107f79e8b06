// Stand-in for the game's RoR2.HealthComponent: a character's health, which takes hits through
// its body's armor. One with no body (none on its GameObject) throws on every hit.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class HealthComponent : MonoBehaviour
    {
        public CharacterBody body;
        public float health = 100f;
        public float fullHealth = 100f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake() => body = GetComponent<CharacterBody>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo)
        {
            health -= damageInfo.damage * 100f / (100f + body.armor);
        }
    }
}
