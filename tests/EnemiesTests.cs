/*
 * Drives each enemy or survivor mod fix through the mod's own entry point on a small hand-built
 * scene: a state machine entering a state, a flower pulse, a prefab setup or one HUD frame. Each
 * test checks the resulting numbers, hierarchy or buffs and the line the fix logs to the Game
 * fixture's log. It then destroys what it built and restores any static it changed, such as
 * Swift's impact effect. Counter is the target of the field-to-property re-emit check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates.Treebot.TreebotFlower;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using Xunit;
using Object = UnityEngine.Object;

namespace CompatShield.Tests
{
    // Section 7, the enemy and survivor mod fixes, through the started add-on and the mods' stand-ins.
    [Collection("Game")]
    public class EnemiesTests
    {
        private readonly GameFixture fixture;

        public EnemiesTests(GameFixture fixture) => this.fixture = fixture;

        [Fact]
        public void ThetaShieldLoopFix_AFailedCastTakesAStockAndRetriesAfterOneSecond()
        {
            var construct = new GameObject("ThetaConstruct");
            var skill = construct.AddComponent<GenericSkill>();
            skill.baseRechargeInterval = 5f;
            construct.AddComponent<SkillLocator>().primary = skill;
            // The skill locator's primary is the skill whose stock and cooldown the failed cast is
            // judged by.
            var machine = construct.AddComponent<EntityStateMachine>();

            // no shield prefab: the cast fails
            machine.SetNextState(new Sandswept.Enemies.ThetaConstruct.CastShield());
            // The failed cast used the one stock and set a 1 s retry in place of the 5 s recharge
            // interval.
            Assert.Equal(0, skill.stock);
            Assert.Equal(1f, skill.cooldownRemaining, 3);
            machine.SetNextState(new EntityStates.EntityState()); // its OnExit would touch the missing shield
            // 60 fixed steps of 1/60 s make the one second; the 61st gets safely past it despite
            // float rounding, so the stock is back.
            for (int i = 0; i < 61; i++) EngineLoop.FixedStep();
            Assert.Equal(1, skill.stock);
            Assert.True(fixture.Log.Has("Theta shield loop fix: stopped a failed shield cast from repeating (first time this launch)"));
            Object.Destroy(construct);
        }

        [Fact]
        public void SwiftImpactFix_TheEffectStaysLoadedAndABrokenEffectThrowsOnce()
        {
            // The map registers the slam prefab under the game's address, so the death state's
            // load finds this very object.
            var map = new ResourceLocationMap();
            var slam = new GameObject("BeetleGuardGroundSlam");
            map.Add("RoR2/Base/Beetle/BeetleGuardGroundSlam.prefab", slam);
            Addressables.AddResourceLocator(map);
            var corpse = new GameObject("Swift");
            var state = new EnemiesReturns.ModdedEntityStates.Swift.DeathState(); // loads the effect
            corpse.AddComponent<EntityStateMachine>().SetNextState(state);
            // The slam prefab must still be alive after the load and be the same object DeathState
            // keeps.
            Assert.True(slam);
            Assert.Same(slam, EnemiesReturns.ModdedEntityStates.Swift.DeathState.impactEffect);

            var broken = new GameObject("broken");
            // A destroyed object counts as null, so the stub's Instantiate throws
            // ArgumentException for it.
            Object.Destroy(broken);
            EnemiesReturns.ModdedEntityStates.Swift.DeathState.impactEffect = broken;
            int throws = 0;
            for (int i = 0; i < 3; i++)
            {
                try { state.FixedUpdate(); }
                catch (ArgumentException) { throws++; }
            }
            // Only the first of three updates may throw; the next two must not throw again.
            Assert.Equal(1, throws);
            Assert.True(fixture.Log.Has("Swift: its impact-effect load keeps its handle"));
            Assert.True(fixture.Log.Has("Swift: a corpse counts as landed before its impact effect spawns"));
            // impactEffect is static, so the loaded slam is put back for later tests.
            EnemiesReturns.ModdedEntityStates.Swift.DeathState.impactEffect = slam;
            Object.Destroy(corpse);
        }

        [Fact]
        public void RexFlowerFixes_AFlowerKeepsRootingWithoutItsOwnerAndUnrootsTheOthersWhenOneIsGone()
        {
            // Bodies sit on the x axis; with the flower at 500, a and b at 502 are 2 away and the
            // owner at 0 is 500 away.
            CharacterBody Body(string name, float x)
            {
                var go = new GameObject(name);
                go.transform.position = new Vector3(x, 0f, 0f);
                return go.AddComponent<CharacterBody>();
            }
            var owner = Body("REX", 0f);
            var root = new GameObject("Flower");
            root.transform.position = new Vector3(500f, 0f, 0f);
            var machine = root.AddComponent<EntityStateMachine>();
            var flower = new TreebotFlower2Projectile { owner = owner.gameObject };
            machine.SetNextState(flower);
            var bodies = new List<CharacterBody> { Body("a", 502f), Body("b", 502f) };
            flower.RootPulse();
            // After one pulse the owner holds one stack of the scepter's growth buff.
            Assert.Equal(1, owner.GetBuffCount(AncientScepter.TreebotFlower2_2.growth));

            // the scepter's pulse goes on without its owner
            Object.Destroy(owner.gameObject);
            bodies.Add(Body("c", 502f));
            flower.RootPulse();
            Assert.All(bodies, b => Assert.True(b.HasBuff(RoR2Content.Buffs.Entangle)));
            // Cast to object so xUnit checks the reference: a destroyed owner still held would
            // pass Unity's == null but fail here, so the field itself was cleared.
            Assert.Null((object)flower.owner);

            // the expiring flower lets the others go past the gone one
            Object.Destroy(bodies[0].gameObject);
            // Leaving the flower's state is what unroots; b and c must lose Entangle although a,
            // first in the list, is gone.
            machine.SetNextState(new EntityStates.EntityState());
            Assert.All(bodies.Skip(1), b => Assert.False(b.HasBuff(RoR2Content.Buffs.Entangle)));
            Assert.True(fixture.Log.Has("Ancient Scepter: a REX flower outlived its owner's body and keeps working (shown once)"));
            Assert.True(fixture.Log.Has("REX flower: skipped unrooting an enemy that was already gone (shown once)"));
            foreach (var go in bodies.Skip(1).Select(b => b.gameObject).Append(root)) Object.Destroy(go);
        }

        [Fact]
        public void ShamanModelFix_TheAcolyteIsRenamedAndTheModelSetupSetsTheProperty()
        {
            var names = ShamanMod.Modules.Prefabs.bodyPrefabs.Select(p => p.name).ToList();
            // The acolyte is registered as ShamanAcolyteBody, not under its own AcolyteBody name.
            Assert.Equal(new[] { "ShamanBody", "ShamanAcolyteBody" }, names);
            // both bodies got through InitializeCharacterModel, renderers wired
            Assert.All(ShamanMod.Modules.Prefabs.bodyPrefabs, p => Assert.NotNull(p.GetComponentInChildren<CharacterModel>()));
            // AcolyteMesh is looked up under the prefab's first child.
            Assert.NotNull(ShamanMod.Modules.Prefabs.bodyPrefabs[1].transform.GetChild(0).Find("AcolyteMesh"));

            var prefab = new GameObject("Test");
            var model = new GameObject("mdlTest");
            model.transform.SetParent(prefab.transform);
            var existing = model.AddComponent<CharacterModel>();
            // A nonzero count set beforehand shows the setup reset it to 0 and returned the model
            // it found instead of adding another.
            existing.invisibilityCount = 3;
            Assert.Same(existing, ShamanMod.Modules.Prefabs.SetupCharacterModel(prefab));
            Assert.Equal(0, existing.invisibilityCount);
            Assert.True(fixture.Log.Has("Shaman: registered its 'AcolyteBody' as 'ShamanAcolyteBody'"));
            Assert.True(fixture.Log.Has("Shaman: its character-model setup now sets invisibilityCount through game 1.5.0's property"));
            Object.Destroy(prefab);

            // an instance method is rebuilt with its instance first, its arguments after it
            var store = typeof(Counter).GetMethod(nameof(Counter.Store));
            // Build re-emits Store from the assembly file with writes to the field count sent to
            // the Count setter; on failure it returns null and gives the reason in why.
            var rebuilt = FieldToPropertyReEmit.Build(store, store.Module.Assembly.Location, typeof(Counter).FullName, "count", typeof(Counter).GetProperty("Count").SetMethod, out string why);
            Assert.True(rebuilt != null, why);
            var counter = new Counter();
            // The rebuilt method takes the instance first, then a, b, c and value; 4 landing in
            // Count while count stays 0 proves both the order and the redirect.
            rebuilt.Invoke(null, new object[] { counter, 1, 2, 3, 4 });
            Assert.Equal((0, 4), (counter.count, counter.Count));
        }

        [Fact]
        public void ExtraSkillSlotsHudFix_ASlotWithoutItsPanelIsCopiedOneRowAboveWithItsKeyWired()
        {
            var hud = new GameObject("HUD");
            var container = new GameObject("SkillIconContainer");
            container.transform.SetParent(hud.transform);
            var row = container.AddComponent<RectTransform>();
            container.AddComponent<UnityEngine.UI.HorizontalLayoutGroup>();
            RectTransform Slot(string name)
            {
                var go = new GameObject(name);
                var rect = go.AddComponent<RectTransform>();
                // Each slot is 64 by 64 in the row the layout group arranges.
                rect.sizeDelta = new Vector2(64f, 64f);
                go.transform.SetParent(row);
                go.AddComponent<RoR2.UI.SkillIcon>();
                var key = new GameObject("KeyText");
                key.transform.SetParent(go.transform);
                key.AddComponent<InputBindingDisplayController>().actionName = "PrimarySkill";
                return rect;
            }
            var first = Slot("Skill1Root");
            var second = Slot("Skill2Root");
            var extra = hud.AddComponent<ExtraSkillSlots.ExtraHud>();
            // One 1/60 s frame lets ExtraHud build its icons.
            EngineLoop.Frame(1f / 60f);

            Assert.Equal(4, extra.extraSkillIcons.Count);
            var copy = (RectTransform)extra.extraSkillIcons[0].transform;
            Assert.NotSame(first, copy);
            Assert.Same(row, copy.parent);
            // 73.6 equals 64 × 1.15: the first copy sits that far above the first slot, one row
            // up.
            Assert.Equal(73.6f, copy.anchoredPosition.y - first.anchoredPosition.y, 3);
            Assert.Equal(64f, second.anchoredPosition.x); // the copies stay out of the row's layout
            var labels = copy.GetComponentsInChildren<InputBindingDisplayController>(true);
            // The copy's two key labels no longer read PrimarySkill: in child order they name the
            // modifier and the first extra skill.
            Assert.Equal(new[] { "ExtraModifier", "ExtraSkill1" }, labels.Select(l => l.actionName));
            Assert.Same(labels[0].gameObject, copy.GetComponent<ExtraSkillSlots.SkillInputDisplaySwitch>().modifierGO);
            Assert.True(fixture.Log.Has("ExtraSkillSlots: built the extra icons for this HUD (parent SkillIconContainer, layout group yes, icon 64x64, key label yes)"));
            Object.Destroy(hud);
        }
    }

    // a field and the property that took its place, on the instance that stores it
    public class Counter
    {
        public int count;
        public int Count { get; set; }
        /// <summary>
        /// a, b and c are unused; they put value fourth, so a rebuilt method that shifted or
        /// dropped an argument would store the wrong number.
        /// </summary>
        public void Store(int a, int b, int c, int value) => count = value;
    }
}
