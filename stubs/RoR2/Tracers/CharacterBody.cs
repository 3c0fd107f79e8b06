// Stand-in for the game's character bodies (RoR2.CharacterBody): the live bodies, their stats
// recalculated from their base values whenever they are marked dirty, and what the tracers
// read of them.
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
        public float baseMaxHealth;
        public float baseDamage;
        public bool statsDirty = true;

        public bool isPlayerControlled { get; set; }
        public float maxHealth { get; private set; }
        public float damage { get; set; }
        public Vector3 corePosition => transform.position;
        public Inventory inventory => GetComponent<Inventory>();

        private void OnEnable() => instancesList.Add(this);

        private void OnDisable() => instancesList.Remove(this);

        // A new body starts with its stats worked out and its health full.
        private void Start()
        {
            RecalculateStats();
            var healthComponent = GetComponent<HealthComponent>();
            if (healthComponent) healthComponent.health = maxHealth;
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
            damage = baseDamage;
            statsDirty = false;
        }
    }
}
