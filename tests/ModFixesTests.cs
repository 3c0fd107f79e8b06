/*
 * Drives the add-on's changes to other mods through the running game. Each test builds the few
 * objects its case needs, then either calls the mod's own entry point or makes a game call that
 * reaches it. It then checks both the outcome and the line the add-on logged. The tests share the
 * game's static state (catalogs, teams, run, shared gold pool), so each one destroys what it built
 * or restores what it changed in a finally block. Being in the "Game" collection keeps them from
 * running in parallel with the other classes that touch that state.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ItemRoulette.Core;
using NotHypercrit;
using RoR2;
using RoR2.UI;
using Sandswept.Items.Lunars;
using ShareSuite;
using TPDespair.ZetAspects;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CompatShield.Tests
{
    // The fixes of other mods in sections 1-3 and 6, each through the started add-on and its mod's stand-in.
    [Collection("Game")]
    public class ModFixesTests
    {
        /// <summary>
        /// The shared game fixture. Its Log keeps every captured line since the session began, so a
        /// Has check also matches a line the add-on wrote when it started, not only lines written
        /// during this test.
        /// </summary>
        private readonly GameFixture fixture;

        public ModFixesTests(GameFixture fixture) => this.fixture = fixture;

        [Fact]
        public void LinearDamageZeroesTheVanillaCountPastOtherModsCode()
        {
            // Another damage mod's Focus Crystal hook went in first; the attacker holds two
            // crystals 5 m away.
            var attacker = new GameObject("Crystal attacker", typeof(CharacterBody));
            // The crystal holder carries two Focus Crystals and stands 5 m from the victim, which
            // is inside the item's range.
            attacker.AddComponent<Inventory>().GiveItem(RoR2Content.Items.NearbyDamageBonus, 2);
            var victim = new GameObject("Crystal victim", typeof(CharacterBody), typeof(HealthComponent));
            victim.transform.position = new Vector3(5f, 0, 0);
            // Snapshot of the other mod's counter of crystal reads; the test expects exactly one
            // more, so its hook ran once for this hit.
            int reads = DamageBoostMod.DamageBoostPlugin.crystalReads;
            try
            {
                victim.GetComponent<HealthComponent>().TakeDamage(new DamageInfo { attacker = attacker, damage = 50f });
                // Health ending at 50, to three decimals, pins what the 50-damage hit dealt after
                // both the other mod's crystal code and the game's own have run.
                Assert.Equal(50f, victim.GetComponent<HealthComponent>().health, 3);
                Assert.Equal(reads + 1, DamageBoostMod.DamageBoostPlugin.crystalReads);
                Assert.True(fixture.Log.Has("LinearDamage: removed vanilla Focus Crystal past other mods' code, so it no longer counts twice"));
            }
            finally
            {
                // Destroying in finally keeps a failed assertion from leaving bodies in the scene
                // for later tests.
                Object.Destroy(attacker);
                Object.Destroy(victim);
            }
        }

        [Fact]
        public void DaggerOfFrenzyReturnsOnBodiesWithoutSkills()
        {
            // Three bodies cover the cases: no SkillLocator at all, a SkillLocator with no
            // primary, and a primary whose skillDef is the dagger's own.
            var dagger = new Smite_Items.Equipment.DaggerOfFrenzy();
            var bare = new GameObject("Bare").AddComponent<CharacterBody>();
            var noPrimary = new GameObject("NoPrimary").AddComponent<CharacterBody>();
            noPrimary.gameObject.AddComponent<SkillLocator>();
            var armed = new GameObject("Armed").AddComponent<CharacterBody>();
            var primary = armed.gameObject.AddComponent<GenericSkill>();
            primary.skillDef = dagger.skillDef;
            armed.gameObject.AddComponent<SkillLocator>().primary = primary;
            try
            {
                dagger.ApplyDaggerAttackSpeedBuff(bare);
                dagger.ApplyDaggerAttackSpeedBuff(noPrimary);
                dagger.ApplyDaggerAttackSpeedBuff(armed);
                // Only the armed body goes from 1 to 1.5 attack speed. The other two keep the
                // default of 1, which shows the method returned without touching them.
                Assert.Equal(1f, bare.attackSpeed);
                Assert.Equal(1f, noPrimary.attackSpeed);
                Assert.Equal(1.5f, armed.attackSpeed);
                Assert.True(fixture.Log.Has("Smite Items: Dagger of Frenzy no longer breaks skills on bodies with no skill locator or primary skill"));
            }
            finally
            {
                foreach (var body in new[] { bare, noPrimary, armed }) Object.Destroy(body.gameObject);
            }
        }

        [Fact]
        public void ZetAspectsDropHookReadsTheStoredIndexOnASlotlessElite()
        {
            var aspect = ScriptableObject.CreateInstance<EquipmentDef>();
            // A one-entry catalog gives the new EquipmentDef an index that the inventory can hold.
            EquipmentCatalog.SetEquipmentDefs(new[] { aspect });
            var elite = new GameObject("Elite");
            var inventory = elite.AddComponent<Inventory>();
            // The index is set only on the inventory; the CharacterBody added below has no
            // equipment slot, which is the slotless elite case.
            inventory.currentEquipmentIndex = aspect.equipmentIndex;
            try
            {
                // Getting the given 0.5 back means the aspect was matched from the inventory's
                // stored index, not from the missing slot.
                Assert.Equal(0.5f, DropHooks.DropChance(elite.AddComponent<CharacterBody>(), inventory, 0.5f));
                Assert.True(fixture.Log.Has("ZetAspects: elite kills without an equipment slot no longer crash its drop hook"));
            }
            finally
            {
                Object.Destroy(elite);
            }
        }

        // A read of the equipment index that is not kept in a local comes first here; the scan
        // goes on to the stored read and the slot lookup after it.
        [Fact]
        public void ZetAspectsFixLooksPastAnUnstoredRead()
        {
            var aspect = ScriptableObject.CreateInstance<EquipmentDef>();
            EquipmentCatalog.SetEquipmentDefs(new[] { aspect });
            // Rewrites CheckedDrop below under a Harmony id of its own, so this scan runs on a
            // method whose reads come in a known order.
            ZetAspectsDropFix.Apply(new Harmony("CompatShield.Tests.ZetAspects"), typeof(ModFixesTests).GetMethod(nameof(CheckedDrop), BindingFlags.NonPublic | BindingFlags.Static));
            var elite = new GameObject("Elite");
            var inventory = elite.AddComponent<Inventory>();
            inventory.currentEquipmentIndex = aspect.equipmentIndex;
            try
            {
                // The rewritten CheckedDrop returns 0.5 only if the slot lookup was replaced by
                // the stored index, because this body has no equipment slot.
                Assert.Equal(0.5f, CheckedDrop(elite.AddComponent<CharacterBody>(), inventory, 0.5f));
            }
            finally
            {
                Object.Destroy(elite);
            }
        }

        /// <summary>
        /// NoInlining keeps every call a real call, so the body Harmony rewrote is the one that
        /// runs.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static float CheckedDrop(CharacterBody body, Inventory inventory, float chance)
        {
            // This first read of currentEquipmentIndex is only compared, not stored in a local, so
            // a scan that stopped at the first read would pick the wrong one.
            if (inventory.currentEquipmentIndex == EquipmentIndex.None) return 0f;
            EquipmentIndex held = inventory.currentEquipmentIndex;
            // The slot lookup that the scan must find after the stored read into held; left as is,
            // body.equipmentSlot is unset here.
            EquipmentDef aspect = EquipmentCatalog.GetEquipmentDef(body.equipmentSlot.equipmentIndex);
            return aspect != null && aspect.equipmentIndex == held ? chance : 0f;
        }

        [Fact]
        public void HypercritCountsANullBodyAsNoCrit()
        {
            // Both calls with a null body return 0, meaning no crit, yet the notice is counted
            // exactly once across the two calls.
            Assert.Equal(0f, Crit.GetEffectiveCount(250f, null, true));
            Assert.Equal(0f, Crit.GetEffectiveCount(250f, null, true));
            Assert.Equal(1, fixture.Log.Count("Hypercrit2: its crit roll threw on a hit; counted as no crit so the hit still lands (shown once)"));
            // A negative first argument still throws ArgumentOutOfRangeException, so argument
            // checks are not swallowed along with the null-body failure.
            Assert.Throws<ArgumentOutOfRangeException>(() => Crit.GetEffectiveCount(-1f, null, true));
        }

        [Fact]
        public void PrintToInventoryKeepsOnlyItsScrappersBesideShareSuite()
        {
            // Next to ShareSuite, only PrintToInventory's scrapper flag stays on; printers,
            // cauldrons, cleanse pools and the wandering chef are all switched off.
            Assert.True(global::PrintToInventory.PrintToInventory.affectScrappers);
            Assert.False(global::PrintToInventory.PrintToInventory.affectPrinters || global::PrintToInventory.PrintToInventory.affectCauldrons
                || global::PrintToInventory.PrintToInventory.affectCleanse || global::PrintToInventory.PrintToInventory.affectWanderingChef);
            Assert.True(fixture.Log.Has("PrintToInventory: scrappers now put scrap straight into the player's inventory"));
        }

        [Fact]
        public void HallowedIchorLeavesTheRunTimerCountingOnAPlainHud()
        {
            var hud = new GameObject("Hud");
            var text = hud.AddComponent<TimerText>();
            // A HUD with only a TimerText wired to its RunTimerUIController, and no text effect,
            // is the plain HUD case.
            hud.AddComponent<RunTimerUIController>().runStopwatchTimerTextController = text;
            // Turns on the static run-wide flag that engages the Hallowed Ichor timer code; the
            // finally block resets it so later tests see it off.
            HallowedIchor.anyoneHadHallowedIchorThisRun = true;
            try
            {
                EngineLoop.Frame(1f / 60f);
                // After one 1/60 s frame the text must show a positive time equal to the run
                // stopwatch, so the timer kept counting undistorted.
                Assert.True(text.seconds > 0f);
                Assert.Equal(RoR2.Run.instance.GetRunStopwatch(), text.seconds);
                Assert.True(fixture.Log.Has("Hallowed Ichor: this HUD has no text effect to distort, so the run timer keeps counting normally"));
            }
            finally
            {
                HallowedIchor.anyoneHadHallowedIchorThisRun = false;
                Object.Destroy(hud);
            }
        }

        [Fact]
        public void MonsterLimitRaisesTheGameLimitAndHoldsMultitudesCopiesAtIt()
        {
            var prefab = new GameObject("TitanMaster");
            // A champion master prefab that is spawned once by MasterSummon and once more by the
            // director below.
            prefab.AddComponent<CharacterMaster>().bodyPrefab = new GameObject("TitanBody", typeof(TeamComponent), typeof(HealthComponent), typeof(CharacterBody));
            prefab.GetComponent<CharacterMaster>().bodyPrefab.GetComponent<CharacterBody>().isChampion = true;
            var card = ScriptableObject.CreateInstance<SpawnCard>();
            card.prefab = prefab;
            var director = new GameObject("Director").AddComponent<DirectorCore>();
            // Everything made here, including summoned masters and their bodies, is collected so
            // the finally block can destroy it all.
            var monsters = new System.Collections.Generic.List<GameObject> { prefab, prefab.GetComponent<CharacterMaster>().bodyPrefab, director.gameObject };
            try
            {
                var master = new MasterSummon { masterPrefab = prefab, teamIndexOverride = TeamIndex.Monster }.Perform();
                monsters.Add(master.gameObject);
                monsters.Add(master.GetBodyObject());
                // MonsterLimit has raised the Monster team's softCharacterLimit to 60.
                Assert.Equal(60, TeamCatalog.GetTeamDef(TeamIndex.Monster).softCharacterLimit);
                Assert.True(fixture.Log.Has("Game's enemy limit set to 60"));

                // Fills the Monster team with bare TeamComponents up to 59 members, the summoned
                // body included, so the next spawn is the 60th.
                while (TeamComponent.GetTeamMembers(TeamIndex.Monster).Count < 59)
                {
                    monsters.Add(new GameObject("Monster"));
                    monsters[monsters.Count - 1].AddComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
                }
                // the teleporter boss is the 60th enemy, so Multitudes' copy of it waits
                var boss = new DirectorSpawnRequest { spawnCard = card, ignoreTeamMemberLimit = true };
                // ignoreTeamMemberLimit lets the boss itself in at the limit; only Multitudes'
                // extra copy is meant to wait.
                master = director.TrySpawnObject(boss).GetComponent<CharacterMaster>();
                monsters.Add(master.gameObject);
                monsters.Add(master.GetBodyObject());
                // Exactly 60 members after the spawn: the boss joined, but no Multitudes copy did.
                Assert.Equal(60, TeamComponent.GetTeamMembers(TeamIndex.Monster).Count);
                Assert.True(fixture.Log.Has("Multitudes: copies paused at 60 enemies (shown once)"));
            }
            finally
            {
                monsters.ForEach(Object.Destroy);
            }
        }

        [Fact]
        public void ShareSuiteLeavesAStageHalfItsCreditsUnderSacrifice()
        {
            var artifacts = new GameObject("RunArtifactManager").AddComponent<RunArtifactManager>();
            // Runs one frame with a fresh SceneDirector holding 400 interactable credits and
            // returns what the stage's population left on it. The field is a plain value, so it
            // can still be read after Destroy.
            int Populate()
            {
                var director = new GameObject("SceneDirector").AddComponent<SceneDirector>();
                director.interactableCredit = 400;
                EngineLoop.Frame(1f / 60f);
                Object.Destroy(director.gameObject);
                return director.interactableCredit;
            }
            // 400 without Sacrifice and 200 with it: the credits are halved once, where a second
            // halving would leave 100.
            Assert.Equal(400, Populate());
            artifacts.SetArtifactEnabledServer(RoR2Content.Artifacts.Sacrifice, newEnabled: true);
            Assert.Equal(200, Populate());
            // Sacrifice is turned off before the manager is destroyed, so later tests start
            // without the artifact.
            artifacts.SetArtifactEnabledServer(RoR2Content.Artifacts.Sacrifice, newEnabled: false);
            Object.Destroy(artifacts.gameObject);
            Assert.True(fixture.Log.Has("ShareSuite: cancelled its extra Sacrifice credit halving on this stage"));
        }

        [Fact]
        public void RouletteSpinIsChargedToTheSharedGoldPool()
        {
            var players = new[] { new GameObject("Player1"), new GameObject("Player2") };
            foreach (var player in players)
            {
                // Two players with 500 each, so the shared pool has more than one member.
                player.AddComponent<CharacterMaster>().money = 500;
                player.AddComponent<PlayerCharacterMasterController>();
            }
            // The static pool value is saved here and restored in finally.
            var pool = MoneySharingHooks.SharedMoneyValue;
            MoneySharingHooks.SharedMoneyValue = 500;
            try
            {
                var spinner = players[0].GetComponent<CharacterMaster>();
                // A 25 spin by the first player takes both that master's money and the shared pool
                // from 500 to 475, so the charge reached the pool and not just the spinner.
                Assert.True(ServerSpinService.ExecuteSpinOnServer(spinner, 25));
                Assert.Equal(475u, spinner.money);
                Assert.Equal(475, MoneySharingHooks.SharedMoneyValue);
                Assert.True(fixture.Log.Has("Roulette: $25 charged to the shared gold pool, $475 left"));
            }
            finally
            {
                MoneySharingHooks.SharedMoneyValue = pool;
                foreach (var player in players) Object.Destroy(player);
            }
        }
    }
}
