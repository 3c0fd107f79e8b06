// Stand-in for Bubbets Items' equipment (BubbetsItems.EquipmentBase, Broken Clock, Wildlife
// Camera): equip and unequip calls from the game's equipment setter, and the slot and set
// Broken Clock's rewind selects, both written for the game before 1.5.0.
using System.Collections.Generic;
using System.Linq;
using RoR2;

namespace BubbetsItems
{
    public abstract class EquipmentBase
    {
        public static List<EquipmentBase> Equipments { get; } = new List<EquipmentBase>();

        public EquipmentDef EquipmentDef;

        // The inventories holding this equipment, with the state each holds it in.
        public readonly Dictionary<Inventory, EquipmentState> holders = new Dictionary<Inventory, EquipmentState>();

        public virtual void OnEquip(Inventory inventory, EquipmentState newEquipmentState) => holders[inventory] = newEquipmentState;

        public virtual void OnUnEquip(Inventory inventory, EquipmentState oldEquipmentState) => holders.Remove(inventory);

        // The plug-in's prefix on the three-argument Inventory.SetEquipmentInternal, which game
        // 1.5.0 no longer calls.
        public static void OnEquipmentSwap(Inventory __instance, EquipmentState equipmentState, uint slot, uint set)
        {
            EquipmentState old = __instance.GetEquipment(new EquipmentLocation { slot = slot, set = set });
            if (old.equipmentIndex == equipmentState.equipmentIndex) return;
            Equipments.FirstOrDefault(e => e.EquipmentDef == old.equipmentDef)?.OnUnEquip(__instance, old);
            Equipments.FirstOrDefault(e => e.EquipmentDef == equipmentState.equipmentDef)?.OnEquip(__instance, equipmentState);
        }

        // Broken Clock's rewind ends by selecting the slot and set it started on (-1: none).
        public static void SetEquipmentSlotAndSet(EquipmentSlot equipmentSlot) => SetEquipmentSlotAndSet(equipmentSlot, -1, -1);

        public static void CmdSetEquipmentSlotAndSet(EquipmentSlot equipmentSlot, short slot, short set) => SetEquipmentSlotAndSet(equipmentSlot, slot, set);

        public static void CmdExecuteEquipmentSlotAndSet(EquipmentSlot equipmentSlot, short slot, short set) => SetEquipmentSlotAndSet(equipmentSlot, slot, set);

        // Selects through Inventory.SetActiveEquipmentSlot(byte), which game 1.5.0 removed, so
        // this throws there.
        public static EquipmentSlot SetEquipmentSlotAndSet(EquipmentSlot equipmentSlot, short slot, short set)
        {
            typeof(Inventory).GetMethod("SetActiveEquipmentSlot").Invoke(equipmentSlot.inventory, new object[] { (byte)slot });
            return equipmentSlot;
        }
    }
}

namespace BubbetsItems.Equipment
{
    public class BrokenClock : EquipmentBase { }

    public class WildlifeCamera : EquipmentBase { }
}
