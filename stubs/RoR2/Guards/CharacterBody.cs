// Stand-in for the game's RoR2.CharacterBody: stats rebuilt from the physics tick while they are
// dirty. A body with no health component (none on its GameObject) fails every rebuild, which
// leaves them dirty.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class CharacterBody : MonoBehaviour
    {
        public float baseMaxHealth = 100f, baseArmor;
        public float maxHealth, armor;
        public bool statsDirty = true;
        public HealthComponent healthComponent;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake() => healthComponent = GetComponent<HealthComponent>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            if (statsDirty) RecalculateStats();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            maxHealth = baseMaxHealth;
            armor = baseArmor;
            healthComponent.fullHealth = maxHealth;
            statsDirty = false;
        }
    }
}
