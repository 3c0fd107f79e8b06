// Stand-in for Bubbets Items' plug-in class: at Awake it registers the mod's equipment, attaches
// its swap prefix to the game's three-argument Inventory.SetEquipmentInternal and puts Jellied
// Soles' and Repulsion Plate Mk2's IL hooks on the game's damage step.
using System.Linq;
using System.Reflection;
using BepInEx;
using BubbetsItems.Equipment;
using HarmonyLib;
using MonoMod.RuntimeDetour;
using RoR2;

namespace BubbetsItems
{
    public class BubbetsItemsPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            EquipmentBase.Equipments.Add(new BrokenClock { EquipmentDef = new EquipmentDef { name = "BrokenClock", equipmentIndex = (EquipmentIndex)1 } });
            EquipmentBase.Equipments.Add(new WildlifeCamera { EquipmentDef = new EquipmentDef { name = "WildlifeCamera", equipmentIndex = (EquipmentIndex)2 } });
            MethodInfo swap = typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .First(m => m.Name == "SetEquipmentInternal" && m.GetParameters().Length == 3);
            new Harmony("BubbetsItems").Patch(swap, prefix: new HarmonyMethod(typeof(EquipmentBase).GetMethod(nameof(EquipmentBase.OnEquipmentSwap))));
            MethodInfo damageStep = typeof(HealthComponent).GetMethod(nameof(HealthComponent.DamageAfterArmor));
            new ILHook(damageStep, new Items.JelliedSoles().IlTakeDamage);
            new ILHook(damageStep, Items.RepulsionPlateMk2.TakeDamageHook);
        }
    }
}
