// Stand-in for the game's items and equipment (RoR2.Inventory, RoR2.ItemDef, RoR2.RoR2Content,
// RoR2.EquipmentIndex, RoR2.EquipmentDef, RoR2.EquipmentCatalog) and the Focus Crystal step of
// its damage code (RoR2.HealthComponent). An inventory tells of each change it takes.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public partial class ItemDef : ScriptableObject { }

    public static partial class RoR2Content
    {
        public static partial class Items
        {
            public static ItemDef NearbyDamageBonus = ScriptableObject.CreateInstance<ItemDef>();
        }
    }

    public static partial class EquipmentCatalog
    {
        private static EquipmentDef[] equipmentDefs = new EquipmentDef[0];

        // Numbers the definitions in order.
        public static void SetEquipmentDefs(EquipmentDef[] newEquipmentDefs)
        {
            equipmentDefs = newEquipmentDefs;
            for (int i = 0; i < equipmentDefs.Length; i++) equipmentDefs[i].equipmentIndex = (EquipmentIndex)i;
        }

        public static EquipmentDef GetEquipmentDef(EquipmentIndex equipmentIndex) =>
            equipmentIndex >= 0 && (int)equipmentIndex < equipmentDefs.Length ? equipmentDefs[(int)equipmentIndex] : null;
    }

    public partial class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemDef, int> itemStacks = new Dictionary<ItemDef, int>();

        public EquipmentIndex currentEquipmentIndex { get; set; } = EquipmentIndex.None;

        public int GetItemCountEffective(ItemDef itemDef) => itemDef != null && itemStacks.TryGetValue(itemDef, out var count) ? count : 0;

        public event Action onInventoryChanged;

        public void GiveItem(ItemDef itemDef, int count = 1)
        {
            itemStacks[itemDef] = GetItemCountEffective(itemDef) + count;
            onInventoryChanged?.Invoke();
        }
    }

    public partial class HealthComponent : MonoBehaviour
    {
        // Focus Crystal: a hit from within 13 m deals 20% more per crystal the attacker holds.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static float NearbyDamageBonus(Inventory attackerInventory, float damage, float distance)
        {
            int crystals = attackerInventory.GetItemCountEffective(RoR2Content.Items.NearbyDamageBonus);
            if (crystals > 0 && distance <= 13f) damage *= 1f + 0.2f * crystals;
            return damage;
        }
    }
}
