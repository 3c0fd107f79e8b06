/*
 * Checks, through the add-on already running in the shared game fixture, that its game tweaks take
 * effect: director credits, spawn weights, drones, an enemy cap, Sacrifice drops and chest
 * filtering, Acolyte attack speed, the Genetics artifact and locked items. Each test builds Unity
 * objects with Make, drives a real game call, then asserts both the changed values and the line
 * the add-on wrote to the fixture log. Clean destroys what Make built. All tests share one game
 * through the "Game" collection, so xUnit runs them one after another. Any object or artifact
 * state a test leaves behind is seen by later tests.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GeneticArtifact;
using RoR2;
using UnityEngine;
using Xunit;
using Category = RoR2.DirectorCardCategorySelection.Category;

namespace CompatShield.Tests
{
    // Sections 1-3, the jobs that change the game itself, through the started add-on.
    [Collection("Game")]
    public class TweaksTests
    {
        private readonly GameFixture fixture;
        /// <summary>
        /// Every object built through Make, kept so Clean can destroy it; xUnit creates a new
        /// instance of the class per test, so the list starts empty each time.
        /// </summary>
        private readonly List<Object> made = new List<Object>();

        public TweaksTests(GameFixture fixture) => this.fixture = fixture;

        private GameObject Make(string name)
        {
            var g = new GameObject(name);
            made.Add(g);
            return g;
        }

        private void Clean()
        {
            foreach (var o in made) Object.Destroy(o);
        }

        /// <summary>
        /// Bare interactable card for director tests; sacrificeSkips sets the flag that the
        /// Sacrifice filtering test relies on, and prefab is only needed when the add-on must
        /// follow the card to a body.
        /// </summary>
        private static InteractableSpawnCard Isc(string name, bool sacrificeSkips = false, GameObject prefab = null)
        {
            var card = ScriptableObject.CreateInstance<InteractableSpawnCard>();
            card.name = name;
            card.skipSpawnWhenSacrificeArtifactEnabled = sacrificeSkips;
            card.prefab = prefab;
            return card;
        }

        private static DirectorCardCategorySelection Selection(params Category[] categories)
        {
            var selection = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
            selection.categories = categories;
            return selection;
        }

        [Fact]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnCreditsScaleOnlyTheStagesDirectors()
        {
            // The object stays inactive while components are added, so the CombatDirector's Awake
            // runs only after creditMultiplier is already 2; the SceneDirector is what marks a
            // director as belonging to the stage.
            CombatDirector Director(string name, bool onStage)
            {
                var g = Make(name);
                g.SetActive(false);
                if (onStage) g.AddComponent<SceneDirector>();
                var director = g.AddComponent<CombatDirector>();
                director.creditMultiplier = 2f;
                g.SetActive(true);
                return director;
            }
            // A stage director goes from 2 to 3 (1.5x); the one without a SceneDirector keeps its
            // 2.
            Assert.Equal(3f, Director("Director", true).creditMultiplier);
            Assert.Equal(2f, Director("Lone", false).creditMultiplier);
            Assert.True(fixture.Log.Has("Spawns: Director credits 2x -> 3x"));
            Clean();
        }

        [Fact]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PrinterWeightIsDoubled()
        {
            var card = new DirectorCard { spawnCard = Isc("iscDuplicator"), selectionWeight = 3 };
            var selection = Selection(new Category { name = "Duplicator", selectionWeight = 1, cards = new[] { card } });
            // The selection has a single category of weight 1, and the card's weight of 3 doubles
            // to 6.
            Assert.Equal(6f, selection.GenerateDirectorCardWeightedSelection()[card]);
            Assert.True(fixture.Log.Has("Spawns: iscDuplicator weight x2"));
        }

        [Fact]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DronesComeMoreOftenFromStageOneWithDoubleHealth()
        {
            // Chain the add-on follows: broken drone card, then SummonMasterBehavior, then master,
            // then body, whose health it doubles.
            var body = Make("Drone1Body").AddComponent<CharacterBody>();
            body.baseMaxHealth = 150f;
            body.levelMaxHealth = 45f;
            var master = Make("Drone1Master");
            master.AddComponent<CharacterMaster>().bodyPrefab = body.gameObject;
            var broken = Make("Drone1Broken");
            broken.AddComponent<SummonMasterBehavior>().masterPrefab = master;
            var card = new DirectorCard { spawnCard = Isc("iscBrokenDrone1", prefab: broken), selectionWeight = 1, minimumStageCompletions = 2 };
            var selection = Selection(new Category { name = "Drones", selectionWeight = 3, cards = new[] { card } });
            // Generating the card selection is the call the add-on hooks; it changes the selection
            // and the card in place.
            Make("SceneDirector").AddComponent<SceneDirector>().GenerateInteractableCardSelection(selection);
            // Category weight 3 times 1.5 gives 4.5.
            Assert.Equal(4.5f, selection.categories[0].selectionWeight);
            // The card needed 2 stage completions; after the change it is available with none.
            Assert.True(card.IsAvailable());
            Assert.Equal((300f, 90f), (body.baseMaxHealth, body.levelMaxHealth));
            Assert.True(fixture.Log.Has("Drones: iscBrokenDrone1 can now spawn from stage 1 (needed 2 stages cleared)"));
            Assert.True(fixture.Log.Has("Drones: Drone1Body health 150 -> 300"));
            Clean();
        }

        [Fact]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HardEnemyCapRefusesHostileSummonsButLetsBossesThrough()
        {
            // Adding a Stage and running one frame starts a new stage; the second call closes the
            // first stage so its spawn summary is logged.
            void NextStage()
            {
                Make("Stage").AddComponent<Stage>();
                EngineLoop.Frame(1f / 60f);
            }
            MasterSummon Summon(string name, bool champion)
            {
                var body = Make(name + "Body");
                body.AddComponent<TeamComponent>();
                body.AddComponent<CharacterBody>().isChampion = champion;
                var master = Make(name + "Master");
                master.AddComponent<CharacterMaster>().bodyPrefab = body;
                return new MasterSummon { masterPrefab = master, teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true };
            }
            NextStage();
            // Forty monster team members fill the cap, so the plain summon below is refused even
            // though ignoreTeamMemberLimit is set.
            for (int i = 0; i < 40; i++) Make("Lemurian").AddComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
            Assert.Null(Summon("Beetle", false).Perform());
            // A champion body passes the cap, which is why the Titan summon returns a master.
            var boss = Summon("Titan", true).Perform();
            Assert.NotNull(boss);
            // The summoned body and master are not built by Make, so they are added to be cleaned
            // up.
            made.Add(boss.GetBodyObject());
            made.Add(boss.gameObject);
            NextStage();
            Assert.True(fixture.Log.Has("Enemy cap: last stage stopped 1 spawn(s)"));
            Assert.True(fixture.Log.Has("let through: boss characters 1"));
            Clean();
        }

        [Fact]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SacrificeDropChanceIsDoubled()
        {
            // Sacrifice must be enabled for kills to roll item drops at all.
            var sacrifice = Make("RunArtifactManager").AddComponent<RunArtifactManager>();
            sacrifice.SetArtifactEnabledServer(RoR2Content.Artifacts.Sacrifice, newEnabled: true);
            var master = Make("LemurianMaster").AddComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Monster;
            master.bodyPrefab = Make("LemurianBody");
            master.bodyPrefab.AddComponent<HealthComponent>();
            master.bodyPrefab.AddComponent<CharacterBody>();
            master.SpawnBody(Vector3.zero);
            var victim = master.GetBodyObject().GetComponent<HealthComponent>();
            made.Add(victim.gameObject);
            // the same Lemurian killed 2000 times
            for (int i = 0; i < 2000; i++)
            {
                // Health is put back to 1 before each hit so 1 damage kills the same body again.
                victim.health = 1f;
                victim.TakeDamage(new DamageInfo { damage = 1f });
            }
            // Turned off before the asserts so later tests don't run with Sacrifice on.
            sacrifice.SetArtifactEnabledServer(RoR2Content.Artifacts.Sacrifice, newEnabled: false);
            var drops = Object.FindObjectsOfType<PickupDropletController>();
            // 10% of 2000 kills; 5% would give about 100
            Assert.InRange(drops.Length, 160, 240);
            Assert.True(fixture.Log.Has("Sacrifice: a kill rolled 10% instead of 5% (shown once)"));
            // Droplets are not tracked by Make, so they are destroyed here.
            foreach (var drop in drops) Object.Destroy(drop.gameObject);
            Clean();
        }

        [Fact]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SacrificeKeepsTheListedChestAndWeighsItsCategoryUp()
        {
            // Both chests carry the Sacrifice skip flag and the barrel doesn't; only iscChest1 is
            // expected to survive, per the kept/blocked log lines below.
            var chest = new DirectorCard { spawnCard = Isc("iscChest1", true), selectionWeight = 1 };
            var casino = new DirectorCard { spawnCard = Isc("iscCasinoChest", true), selectionWeight = 1 };
            var barrel = new DirectorCard { spawnCard = Isc("iscBarrel1"), selectionWeight = 1 };
            var selection = Selection(new Category { name = "Chests", selectionWeight = 2, cards = new[] { chest, casino } },
                new Category { name = "Barrels", selectionWeight = 8, cards = new[] { barrel } });
            var sacrifice = Make("RunArtifactManager").AddComponent<RunArtifactManager>();
            sacrifice.SetArtifactEnabledServer(RoR2Content.Artifacts.Sacrifice, newEnabled: true);
            Make("SceneDirector").AddComponent<SceneDirector>().GenerateInteractableCardSelection(selection);
            sacrifice.SetArtifactEnabledServer(RoR2Content.Artifacts.Sacrifice, newEnabled: false);
            // Clean runs before the asserts; the selection and cards are ScriptableObjects and
            // plain objects not in the list, so they stay readable.
            Clean();
            Assert.Equal(new[] { chest }, selection.categories[0].cards);
            // The Chests category weight doubles from 2 to 4 to make up for the lost card.
            Assert.Equal(4f, selection.categories[0].selectionWeight);
            // The 33% comes from 4 / (4 + 8), the Chests weight over both categories' weights.
            Assert.True(fixture.Log.Has("Sacrifice: category Chests keeps some cards and loses others, weight 2 now 4, about 33% of this stage's picks"));
            Assert.True(fixture.Log.Has("Sacrifice: kept (first seen this stage): Chests/iscChest1"));
            Assert.True(fixture.Log.Has("Sacrifice: still blocked (first seen this stage; add a name to KeepInteractables to keep it): Chests/iscCasinoChest"));
        }

        [Fact]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AcolyteAttackSpeedIsScaledAtTheFirstRunStart()
        {
            // The prefab is read from the catalog, so the test checks the change made at the first
            // run start rather than a fresh object.
            var prefab = BodyCatalog.FindBodyPrefab("AcolyteBody");
            var body = prefab.GetComponent<CharacterBody>();
            Assert.Equal(1.25f, body.baseAttackSpeed);
            // The level value is compared to 5 decimal places because float scaling is not exact.
            Assert.Equal(0.025f, body.levelAttackSpeed, 5);
            Assert.Equal(1.25f, prefab.GetComponent<AcolyteBodySwapController>().baseAttackSpeed);
            Assert.True(fixture.Log.Has("Acolyte: base attack speed 1 -> 1.25, transformed form 1 -> 1.25 (1.25x)"));
        }

        [Fact]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GeneticsStaysOffAndOutOfTheLobby()
        {
            var manager = Make("RunArtifactManager").AddComponent<RunArtifactManager>();
            manager.SetArtifactEnabledServer(GeneticArtifactPlugin.Genetics, newEnabled: true);
            // The enable request for Genetics is dropped, while the other artifact below still
            // turns on, so only Genetics is blocked.
            Assert.False(manager.IsArtifactEnabled(GeneticArtifactPlugin.Genetics));
            var other = ScriptableObject.CreateInstance<ArtifactDef>();
            manager.SetArtifactEnabledServer(other, newEnabled: true);
            Assert.True(manager.IsArtifactEnabled(other));
            // Every choice of the Genetics rule is excluded by default; the log reports 2 of them.
            Assert.All(RuleCatalog.allRuleDefs.Single(r => r.globalName == "Artifacts.Genetics").choices, c => Assert.True(c.excludeByDefault));
            Assert.True(fixture.Log.Has("Artifact of Genetics: a vote tried to enable it; kept off (shown once)"));
            Assert.True(fixture.Log.Has("Artifact of Genetics: hidden from the lobby (2 choice(s))"));
            Clean();
        }

        [Fact]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LockedItemsAreExcludedAndTitledOnceTheRulesAreReady()
        {
            // One frame lets the rule catalog finish, and the add-on applies its locks only once
            // the rules are ready.
            EngineLoop.Frame(0.05f);
            RuleChoiceDef On(string rule) => RuleCatalog.allRuleDefs.Single(r => r.globalName == rule).choices.Single(c => c.localName == "On");
            foreach (var choice in new[] { On("Items.Hoof"), On("Equipment.Fruit") })
            {
                Assert.True(choice.excludeByDefault);
                // Locked choices show their usual tooltip name with LockedItems.Prefix in front.
                Assert.Equal(LockedItems.Prefix + choice.tooltipNameToken, choice.getTooltipName(choice));
            }
            // Syringe is not on the locked list, so it stays selectable.
            Assert.False(On("Items.Syringe").excludeByDefault);
            Assert.True(fixture.Log.Has("Locked items: 2 of 3 locked off in the lobby by name (the On choice can't be picked, shown as [CONFIG DISABLED]): Fruit, Hoof"));
            // A configured name that matches no item or equipment is reported and otherwise
            // skipped.
            Assert.True(fixture.Log.Has("Locked items: no item or equipment is named Nope"));
        }
    }
}
