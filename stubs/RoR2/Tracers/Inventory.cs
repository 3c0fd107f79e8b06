// Stand-in for the game's inventories (RoR2.Inventory): how many of an item a holder has.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public partial class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemDef, int> itemStacks = new Dictionary<ItemDef, int>();

        public int GetItemCountEffective(ItemDef itemDef) => itemDef != null && itemStacks.TryGetValue(itemDef, out var count) ? count : 0;
    }
}
