// Stand-in for the game's character bodies (RoR2.CharacterBody): the live bodies, their stats
// rebuilt from their base values on the physics tick whenever something marked them dirty, and
// what the fixes and tracers read of them. A body with no health component (none on its
// GameObject) fails every rebuild, which leaves it dirty.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class CharacterBody : MonoBehaviour
    {
        private static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();

        // The stand-in has no language tables: the token is the display name.
        public string baseNameToken;
        public float baseMaxHealth = 100f, levelMaxHealth, baseArmor, baseDamage;
        public float baseAttackSpeed, levelAttackSpeed;
        public bool isChampion;
        public bool statsDirty = true;

        public bool isPlayerControlled { get; set; }
        public float maxHealth { get; private set; }
        public float armor { get; set; }
        public float damage { get; set; }
        public float crit { get; set; }
        public float attackSpeed { get; set; } = 1f;
        public Vector3 corePosition => transform.position;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public Inventory inventory => GetComponent<Inventory>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public EquipmentSlot equipmentSlot => GetComponent<EquipmentSlot>();

        private void OnEnable() => instancesList.Add(this);

        private void OnDisable() => instancesList.Remove(this);

        // A new body starts with its stats worked out and its health full.
        private void Start()
        {
            RecalculateStats();
            healthComponent.health = maxHealth;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            if (statsDirty) RecalculateStats();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MarkAllStatsDirty() => statsDirty = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            maxHealth = baseMaxHealth;
            armor = baseArmor;
            damage = baseDamage;
            healthComponent.fullHealth = maxHealth;
            statsDirty = false;
        }
    }
}
