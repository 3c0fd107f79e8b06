// Stand-in for the game's character body (RoR2.CharacterBody): its regeneration, and its stats
// marked dirty whenever its inventory changes.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class CharacterBody : MonoBehaviour
    {
        // Health regained per second.
        public float regen { get; set; }

        // From its waking on, the body hears of its inventory's changes.
        private void Awake()
        {
            if (inventory) inventory.onInventoryChanged += OnInventoryChanged;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnInventoryChanged() => statsDirty = true;
    }
}
