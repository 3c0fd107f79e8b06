using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Xunit;

namespace CompatShield.Tests
{
    [Collection("Game")]
    public class BubbetsTests
    {
        private readonly GameFixture fixture;

        public BubbetsTests(GameFixture fixture) => this.fixture = fixture;

        // An IL context over the game's damage step, read from the game's DLL.
        private static ILContext DamageStep()
        {
            // Reading the DLL from disk gives the method's IL as shipped, with no hook of this
            // process applied, so its instruction count is a clean baseline.
            var module = ModuleDefinition.ReadModule(typeof(RoR2.HealthComponent).Assembly.Location);
            return new ILContext(module.GetType("RoR2.HealthComponent").Methods.First(m => m.Name == "DamageAfterArmor"));
        }

        // A character with 20 armour holding one of the item, after its first frame.
        private static RoR2.HealthComponent Holder(RoR2.ItemDef item)
        {
            var go = new UnityEngine.GameObject("Holder");
            // The GameObject stays inactive while body, inventory and health are added, so none of
            // them starts before the others exist; activating it and running one 1/60 s frame then
            // starts them together.
            go.SetActive(false);
            go.AddComponent<RoR2.CharacterBody>().baseArmor = 20f;
            go.AddComponent<RoR2.Inventory>().GiveItem(item);
            var health = go.AddComponent<RoR2.HealthComponent>();
            go.SetActive(true);
            UnityEngine.EngineLoop.Frame(1f / 60f);
            return health;
        }

        [Fact]
        public void JelliedSolesSoftensAHitAndTheNextDamageHookStillRuns()
        {
            var victim = Holder(BubbetsItems.Items.JelliedSoles.ItemDef);
            // Another mod's damage hook after it: 10 more on every hit.
            var later = new ILHook(typeof(RoR2.HealthComponent).GetMethod(nameof(RoR2.HealthComponent.DamageAfterArmor)), il =>
                new ILCursor(il).GotoNext(MoveType.Before, i => i.OpCode == OpCodes.Ret).Emit(OpCodes.Ldc_I4, 10).Emit(OpCodes.Conv_R4).Emit(OpCodes.Add));
            // Emitted before the first ret, the later hook's ldc 10, conv.r4 and add put 10 onto
            // the float the damage step returns, so the extra 10 only shows if Jellied Soles' hook
            // leaves the method for later hooks.
            try
            {
                victim.TakeDamage(new RoR2.DamageInfo { damage = 60f });
                // 60 softened to 48, through 20 armour to 40, and the later hook's 10.
                Assert.Equal(50f, victim.health, 3);
                // The flag shows the rewrite path was taken, not the switch-off path the next test
                // forces.
                Assert.True(BubbetsFix.SolesRewritten);
                Assert.True(fixture.Log.Has("Bubbets Items: Jellied Soles' damage hook now fits game 1.5.0, so it no longer breaks every later damage hook"));
            }
            finally
            {
                later.Dispose();
                UnityEngine.Object.Destroy(victim.gameObject);
            }
        }

        private static class OddSoles
        {
            public static void IlTakeDamage(ILContext il) => new ILCursor(il).Emit(OpCodes.Nop);
        }

        [Fact]
        public void JelliedSolesOfAnotherShapeIsSwitchedOff()
        {
            var h = new Harmony("test.bubbets.soles");
            try
            {
                // ApplySoles is private, so it is reached by reflection and given this test's own
                // Harmony instance and OddSoles in place of the mod's class.
                typeof(BubbetsFix).GetMethod("ApplySoles", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { h, typeof(OddSoles) });
                var il = DamageStep();
                int count = il.Instrs.Count;
                // The manipulator now runs under the patch ApplySoles made; an unchanged
                // instruction count means the Nop never reached the IL, so the hook is switched
                // off.
                OddSoles.IlTakeDamage(il);
                Assert.Equal(count, il.Instrs.Count);
                Assert.True(fixture.Log.Has("Bubbets fix: Jellied Soles' damage hook isn't the expected shape (mod updated?), not applied; the hook is switched off"));
            }
            finally
            {
                // Removing only this instance's patches leaves those the add-on made at start in
                // place.
                h.UnpatchAll(h.Id);
                // Puts the flag back to true, the value the Jellied Soles hit test asserts, so the
                // two tests pass in either order.
                BubbetsFix.SolesRewritten = true;
            }
        }

        [Fact]
        public void RepulsionPlateReducesTheDamageNotTheArmour()
        {
            var victim = Holder(BubbetsItems.Items.RepulsionPlateMk2.ItemDef);
            try
            {
                // 60 through 20 armour is 50, less the plate's 5.
                victim.TakeDamage(new RoR2.DamageInfo { damage = 60f });
                // Health 55 from 100 means 45 damage: the 50 left after armour less 5, so the
                // plate takes its 5 off the damage that got through the armour.
                Assert.Equal(55f, victim.health, 3);
                Assert.True(fixture.Log.Has("Bubbets Items: Repulsion Plate Mk2 now reduces the real incoming damage on game 1.5.0"));
            }
            finally { UnityEngine.Object.Destroy(victim.gameObject); }
        }

        [Fact]
        public void VoidScrapPaysAPrinterFirst()
        {
            RoR2.CostTypeCatalog.Init();
            // Two items are owed from three; the expected result takes the Void Scrap first and
            // the white scrap second, leaving the Hoof, so both scraps go before a plain item.
            var context = new RoR2.CostTypeDef.PayCostContext { items = new List<string> { "Hoof", "ScrapWhite", "VoidJunkToScrapTier1" }, cost = 2 };
            var results = new RoR2.CostTypeDef.PayCostResults();

            RoR2.CostTypeCatalog.itemCost.payCost(context, results);

            Assert.Equal(new[] { "VoidJunkToScrapTier1", "ScrapWhite" }, results.itemsTaken);
            Assert.Equal(new[] { "Hoof" }, context.items);
            Assert.True(fixture.Log.Has("Bubbets Items: Void Scrap is spent at printers again (its target was renamed in 1.5.0)"));
        }

        [Fact]
        public void AnEquipmentSwapUnequipsTheOldAndEquipsTheNew()
        {
            var inventory = new UnityEngine.GameObject("Inventory").AddComponent<RoR2.Inventory>();
            var clock = BubbetsItems.EquipmentBase.Equipments.OfType<BubbetsItems.Equipment.BrokenClock>().Single();
            var camera = BubbetsItems.EquipmentBase.Equipments.OfType<BubbetsItems.Equipment.WildlifeCamera>().Single();
            try
            {
                // Slot 0, set 0 in both calls, so the second pickup replaces the first in the same
                // place.
                inventory.SetEquipment(new RoR2.EquipmentState { equipmentIndex = clock.EquipmentDef.equipmentIndex, equipmentDef = clock.EquipmentDef }, 0, 0);
                Assert.Same(clock.EquipmentDef, clock.holders[inventory].equipmentDef);

                inventory.SetEquipment(new RoR2.EquipmentState { equipmentIndex = camera.EquipmentDef.equipmentIndex, equipmentDef = camera.EquipmentDef }, 0, 0);
                // Replacing the clock must drop its holders entry for this inventory and add one
                // under the camera.
                Assert.False(clock.holders.ContainsKey(inventory));
                Assert.Same(camera.EquipmentDef, camera.holders[inventory].equipmentDef);
                Assert.True(fixture.Log.Has("Bubbets Items: equipment pickups reach Broken Clock and Wildlife Camera again"));
            }
            finally
            {
                // The camera's holders dictionary outlives this test, so the entry for this
                // inventory is removed by hand.
                camera.holders.Remove(inventory);
                UnityEngine.Object.Destroy(inventory.gameObject);
            }
        }

        [Fact]
        public void BrokenClockSelectsTheSlotThroughTheInventory()
        {
            var slot = new UnityEngine.GameObject("Body").AddComponent<RoR2.EquipmentSlot>();
            slot.inventory = slot.gameObject.AddComponent<RoR2.Inventory>();
            try
            {
                // Slot -1 comes out as 0 and set 2 is kept, giving (0, 2).
                BubbetsItems.EquipmentBase.CmdSetEquipmentSlotAndSet(slot, -1, 2);
                Assert.Equal((0u, 2u), (slot.inventory.activeEquipmentLocation.slot, slot.inventory.activeEquipmentLocation.set));
                // Slot 1 is kept and set -3 comes out as 0, giving (1, 0).
                BubbetsItems.EquipmentBase.CmdExecuteEquipmentSlotAndSet(slot, 1, -3);
                Assert.Equal((1u, 0u), (slot.inventory.activeEquipmentLocation.slot, slot.inventory.activeEquipmentLocation.set));
                BubbetsItems.EquipmentBase.CmdSetEquipmentSlotAndSet(slot, 1, 1);
                // After a request for (1, 1), the call without slot and set ends at (0, 0), not at
                // the requested pair.
                BubbetsItems.EquipmentBase.SetEquipmentSlotAndSet(slot);
                Assert.Equal((0u, 0u), (slot.inventory.activeEquipmentLocation.slot, slot.inventory.activeEquipmentLocation.set));
                Assert.True(fixture.Log.Has("Bubbets Items: Broken Clock's rewind finishes through game 1.5.0's equipment slots"));
            }
            finally
            {
                UnityEngine.Object.Destroy(slot.gameObject);
            }
        }

        [Fact]
        public void TheSlugBarTakesTheGamesBarrierStyle()
        {
            var bar = new UnityEngine.GameObject("HealthBar").AddComponent<RoR2.HealthBar>();
            // The two styles differ in both fields, so the result shows where each came from:
            // enabled true matches the barrier style, sizeDelta 5 the low-health-over style.
            bar.style = new RoR2.HealthBarStyle
            {
                barrierBarStyle = new RoR2.HealthBarStyle.BarStyle { enabled = true, sizeDelta = 2f },
                lowHealthOverStyle = new RoR2.HealthBarStyle.BarStyle { enabled = false, sizeDelta = 5f },
            };
            try
            {
                var slug = new BubbetsItems.Items.BarrierItems.EternalSlug.SlugData { Bar = bar };
                slug.UpdateInfo();
                Assert.True(slug.style.enabled);
                Assert.Equal(5f, slug.style.sizeDelta);
                Assert.True(fixture.Log.Has("Bubbets Items: the Slug health bar reads game 1.5.0's HealthBar.style"));
            }
            finally
            {
                UnityEngine.Object.Destroy(bar.gameObject);
            }
        }
    }
}
