// Stand-in for ZetAspects (TPDespair.ZetAspects): its plug-in sets up the early drop chance hook,
// whose lambda reads the held equipment into a local and then looks the aspect up again through
// the body's equipment slot, which an elite may lack.
using System;
using BepInEx;
using RoR2;

namespace TPDespair.ZetAspects
{
    public class ZetAspectsPlugin : BaseUnityPlugin
    {
        private void Awake() => DropHooks.EarlyDropChanceHook();
    }

    public static class DropHooks
    {
        // An elite kill's chance to drop its aspect, from the victim's body and inventory and the
        // base chance.
        public static Func<CharacterBody, Inventory, float, float> DropChance;

        internal static void EarlyDropChanceHook()
        {
            DropChance = (body, inventory, chance) =>
            {
                EquipmentIndex held = inventory.currentEquipmentIndex;
                if (held == EquipmentIndex.None) return 0f;
                // Only the elite's own aspect drops.
                EquipmentDef aspect = EquipmentCatalog.GetEquipmentDef(body.equipmentSlot.equipmentIndex);
                return aspect != null && aspect.equipmentIndex == held ? chance : 0f;
            };
        }
    }
}
