/*
 * Reads the settings file once, after letting ConfigMigration run on it, and turns each enabled
 * fix or tweak into a job that names the types it needs as "Namespace.Type". Jobs wait in a shared
 * pending list guarded by a lock. A handler on AppDomain.AssemblyLoad and one pass over the
 * assemblies already loaded both feed ApplyReady, which records where each waited-for type is
 * defined. It then runs every job whose types are all found, passing their assemblies in the order
 * the job named them. All jobs patch through one Harmony instance, and a job that throws is logged
 * and dropped while the rest still run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Mono.Cecil;
using MonoMod.RuntimeDetour;
using static CompatShield.ConfigMigration;

namespace CompatShield
{
    /// <summary>
    /// The start: a BepInEx preloader patcher, so every fix is in place before the game or another
    /// mod first runs the code it patches. It patches no DLL itself. Initialize reads the settings
    /// and applies each enabled job as soon as the assembly it needs is loaded.
    /// </summary>
    public static class CompatShieldPatcher
    {
        /// <summary>
        /// Internal so the fix classes can write to the same "CompatShield" source; ApplyReady also
        /// logs failed jobs here.
        /// </summary>
        internal static readonly ManualLogSource Log = Logger.CreateLogSource("CompatShield");

        /// <summary>
        /// With no target DLLs the preloader hands this patcher no assembly, so the empty Patch
        /// below is never called and all work happens in Initialize.
        /// </summary>
        public static IEnumerable<string> TargetDLLs => new string[0];

        public static void Patch(AssemblyDefinition assembly) { }

        // A job waits for the types it names (each "Namespace.Type" in whichever assembly defines
        // it) and gets their assemblies, in that order.
        private sealed class Job
        {
            public string Name;
            public string[] Types;
            /// <summary>
            /// Gets one assembly per entry of Types, at the same index: for the types
            /// "BubbetsItems.Items.JelliedSoles" and Game, a[0] is the Bubbets assembly and a[1]
            /// the one defining RoR2.Run. Two types in one assembly give that assembly twice.
            /// </summary>
            public Action<Assembly[]> Apply;
        }

        /// <summary>
        /// Jobs not yet run; read and written only under gate, since AssemblyLoad handlers can run
        /// on whichever thread loads an assembly.
        /// </summary>
        private static readonly List<Job> pending = new List<Job>();
        /// <summary>
        /// Type name to the assembly that defines it, filled once per name and never replaced or
        /// removed, so the first assembly found for a name wins for every later job.
        /// </summary>
        private static readonly Dictionary<string, Assembly> found = new Dictionary<string, Assembly>();
        private static readonly object gate = new object();

        /// <summary>
        /// Jobs that need only the game wait on this type, so they run as soon as the assembly
        /// defining RoR2.Run is loaded.
        /// </summary>
        private const string Game = "RoR2.Run";

        public static void Initialize()
        {
            var path = Path.Combine(Paths.ConfigPath, "CompatShield.cfg");
            // Runs before the ConfigFile below is built, because the constructor reads the file at
            // once and must see whatever Run left there.
            ConfigMigration.Run(path);
            // With saveOnInit true, a file that does not exist yet is written straight away.
            var cfg = new ConfigFile(path, true);

            // Each setting's Value is read once into a local and captured by the job lambdas
            // below, so a later change to the entry never reaches a job that has already been
            // queued.
            var spawnCredit = cfg.Bind(Cat.Spawns, "SpawnCreditMultiplier", 1f, "Multiplies the credits the stage's combat directors spend on enemies.").Value;
            // Zero keeps the MonotLimitTweak job from being queued at all; the check is made at
            // queue time, not when the job runs.
            var monsterLimit = cfg.Bind(Cat.Spawns, "MonsterLimit", 0, "With Multitudes, the most enemies alive at once, its copies included (0: off).").Value;
            var printer = cfg.Bind(Cat.Spawns, "PrinterSpawnMultiplier", 1f, "Multiplies how often printers spawn.").Value;
            var scrapper = cfg.Bind(Cat.Spawns, "ScrapperSpawnMultiplier", 1f, "Multiplies how often scrappers spawn.").Value;
            var combiner = cfg.Bind(Cat.Spawns, "DroneCombinerSpawnMultiplier", 1f, "Multiplies how often drone combiners spawn.").Value;
            var droneSpawn = cfg.Bind(Cat.Spawns, "DroneSpawnMultiplier", 1f, "Multiplies how often drone categories are picked.").Value;
            var droneNoMinimum = cfg.Bind(Cat.Spawns, "DroneNoMinimumStage", false, "Lets drones spawn from the first stage.").Value;
            var droneHealth = cfg.Bind(Cat.Spawns, "DroneHealthMultiplier", 1f, "Multiplies the health of drones.").Value;
            var hardCap = cfg.Bind(Cat.Spawns, "HardEnemyCap", 0, "Refuses hostile spawns while this many enemies are alive (0: off).").Value;

            var dropChance = cfg.Bind(Cat.Sacrifice, "DropChanceMultiplier", 1f, "Multiplies Sacrifice's item drop chance.").Value;
            var keep = cfg.Bind(Cat.Sacrifice, "KeepInteractables", "", "Interactables Sacrifice keeps, by card name, comma-separated.").Value;
            var keptWeight = cfg.Bind(Cat.Sacrifice, "KeptInteractableWeight", 1f, "Multiplies the weight of the categories of kept interactables.").Value;
            var shareSuiteCredit = cfg.Bind(Cat.Sacrifice, "ShareSuiteSacrificeCreditFix", true, "Keeps ShareSuite from doubling Sacrifice's interactable credit.").Value;

            var acolyte = cfg.Bind(Cat.Balance, "AcolyteAttackSpeedMultiplier", 1f, "Multiplies the Acolyte's base attack speed.").Value;
            var roulette = cfg.Bind(Cat.Balance, "RouletteSpinCost", true, "Charges Item Roulette's spins to ShareSuite's shared gold.").Value;
            var genetics = cfg.Bind(Cat.Balance, "DisableGenetics", true, "Keeps the Artifact of Genetics off and hides it from the lobby.").Value;
            var locked = cfg.Bind(Cat.Balance, "LockedItems", "", "Items and equipment locked off in the lobby, comma-separated.").Value;

            var catchUp = cfg.Bind(Cat.Lag, "PhysicsCatchUpCap", 0f, "The most physics catch-up one frame runs, in seconds (0: off).").Value;
            var damageChain = cfg.Bind(Cat.Lag, "DamageChainGuard", true, "Runs deep chains of hits one after another instead of inside each other.").Value;
            // The defaults are the fix classes' own constants, so a new file gets whatever
            // DamageChainGuard and BlastChainCap declare.
            var queueLimit = cfg.Bind(Cat.Lag, "DamageChainQueueLimit", DamageChainGuard.DefaultQueueLimit, "The most hits a damage chain may hold back.").Value;
            var drainMs = cfg.Bind(Cat.Lag, "DamageChainDrainMs", DamageChainGuard.DefaultDrainMs, "Milliseconds per physics tick spent on held-back hits.").Value;
            var blastChain = cfg.Bind(Cat.Lag, "BlastChainCap", true, "Stops blasts nested too deep or running too long.").Value;
            var blastDepth = cfg.Bind(Cat.Lag, "BlastChainMaxDepth", BlastChainCap.DefaultMaxDepth, "The most blasts that may run inside one another.").Value;
            var blastBudget = cfg.Bind(Cat.Lag, "BlastChainBudgetMs", BlastChainCap.DefaultBudgetMs, "Milliseconds nested blasts may take.").Value;
            var statLimit = cfg.Bind(Cat.Lag, "StatUpdateLimit", 0f, "Seconds between a body's automatic stat updates (0: off).").Value;

            var errorGuards = cfg.Bind(Cat.Errors, "ErrorLoopGuards", true, "Lets blasts, stat updates, melee, damage over time and bullets carry on past a failing hit.").Value;
            var assets = cfg.Bind(Cat.Errors, "MovedAssetRedirect", true, "Loads game assets from their new paths.").Value;
            var stun = cfg.Bind(Cat.Errors, "StunDurationFix", true, "Keeps stuns from failing on bodies not set up yet.").Value;
            var nullDccs = cfg.Bind(Cat.Errors, "NullDccsPoolEntryFix", true, "Removes empty entries from stage spawn pools.").Value;
            var hookChurn = cfg.Bind(Cat.Errors, "HookChurnFixes", true, "Keeps Inferno's and PlayerRespawnSystem's hooks from being rebuilt every run.").Value;
            var stuckSound = cfg.Bind(Cat.Errors, "StuckSoundFixes", true, "Stops sounds that would play on forever.").Value;

            var bubbets = cfg.Bind(Cat.Items, "BubbetsItemsFix", true, "Repairs Bubbets Items on the game's newer code.").Value;
            var linearDamage = cfg.Bind(Cat.Items, "LinearDamageFocusCrystalFix", true, "Keeps LinearDamage's Focus Crystal from counting twice.").Value;
            var dagger = cfg.Bind(Cat.Items, "DaggerOfFrenzyGuard", true, "Keeps the Dagger of Frenzy from failing on bodies without skills.").Value;
            var zetAspects = cfg.Bind(Cat.Items, "ZetAspectsDropFix", true, "Keeps ZetAspects' drop hook from failing on elites without an equipment slot.").Value;
            var hypercrit = cfg.Bind(Cat.Items, "HypercritNullFix", true, "Counts a failing Hypercrit2 crit roll as no crit.").Value;
            var printToInventory = cfg.Bind(Cat.Items, "PrintToInventoryScrappers", true, "Keeps PrintToInventory's scrappers on beside ShareSuite.").Value;
            var ichor = cfg.Bind(Cat.Items, "HallowedIchorTimerFix", true, "Keeps the run timer running beside Sandswept's Hallowed Ichor.").Value;

            var mithrix = cfg.Bind(Cat.Enemies, "InfernoMithrixFix", true, "Loads Mithrix's pillar ghost for Inferno from its new address.").Value;
            var levelBoost = cfg.Bind(Cat.Enemies, "InfernoLevelBoostFix", true, "Lets Inferno's level boost work beside other mods' level caps.").Value;
            var cooldown = cfg.Bind(Cat.Enemies, "InfernoCooldownScalingFix", true, "Puts Inferno's cooldown scaling on the game's newer stat.").Value;
            var theta = cfg.Bind(Cat.Enemies, "ThetaShieldLoopFix", true, "Stops a failed Theta Construct shield cast from repeating.").Value;
            var swift = cfg.Bind(Cat.Enemies, "SwiftImpactFix", true, "Keeps the Swift's impact effect loaded and its death from failing every tick.").Value;
            var flower = cfg.Bind(Cat.Enemies, "RexFlowerFixes", true, "Keeps REX's flower working when a caught enemy or its owner is gone.").Value;
            var shaman = cfg.Bind(Cat.Enemies, "ShamanModelFix", true, "Keeps the Shaman mod loading on the game's newer code.").Value;
            var skillSlots = cfg.Bind(Cat.Enemies, "ExtraSkillSlotsHudFix", true, "Builds ExtraSkillSlots' HUD icons on the game's newer HUD.").Value;

            var lagTracer = cfg.Bind(Cat.Diagnostics, "LagTracer", false, "Logs what the game spends its frames on.").Value;
            var soundTracer = cfg.Bind(Cat.Diagnostics, "SoundTracer", false, "Logs loop sounds left playing on objects that are gone.").Value;
            var hookTimer = cfg.Bind(Cat.Diagnostics, "HookTimer", false, "Logs which mods' hooks take the most time.").Value;
            var bigHit = cfg.Bind(Cat.Diagnostics, "BigHitTracer", false, "Logs who dealt a player any very large hit, and every player death.").Value;
            var pileup = cfg.Bind(Cat.Diagnostics, "PhysicsPileupTracer", false, "Logs where colliders pile up after a very slow frame.").Value;
            ConfigMigration.EnsureSaved(cfg);

            // Before anything hooks, so every hook on a watched method is seen.
            Hook.OnDetour += HookTimerCapture.OnHook;
            HookTimerCapture.Installed = true;

            // One Harmony id for every job, so every patch made here has the owner "CompatShield".
            var h = new Harmony("CompatShield");
            // When only queues the job; nothing here runs until ApplyReady finds RoR2.Run, and
            // then a[0] is the assembly that defines it.
            When("SpawnCreditTweak", a => SpawnCreditTweak.Apply(h, a[0], spawnCredit), Game);
            // Needs both types: a[0] is the game's assembly and a[1] Multitudes'. If Multitudes is
            // never loaded, the job stays pending for good and nothing is logged.
            if (monsterLimit > 0) When("MonsterLimitTweak", a => MonsterLimitTweak.Apply(h, a[0], a[1], monsterLimit), Game, "SnoresvilleMultitudes.MultitudesNoPriceScale");
            When("InteractableWeightTweak", a => InteractableWeightTweak.Apply(a[0], printer, scrapper, combiner), Game);
            When("DroneTweak", a => DroneTweak.Apply(a[0], droneNoMinimum, droneSpawn, droneHealth), Game);
            When("HardEnemyCap", a => HardEnemyCap.Apply(h, a[0], hardCap), Game);
            When("SacrificeDropTweak", a => SacrificeDropTweak.Apply(h, a[0], dropChance), Game);
            When("SacrificeKeepTweak", a => SacrificeKeepTweak.Apply(h, a[0], keep, keptWeight), Game);
            // Waits only on ShareSuite, so without that mod this fix simply never runs.
            if (shareSuiteCredit) When("ShareSuiteSacrificeCreditFix", a => ShareSuiteSacrificeCreditFix.Apply(h, a[0]), "ShareSuite.GeneralHooks");
            When("AcolyteTweak", a => AcolyteTweak.Apply(a[0], acolyte), Game);
            if (roulette) When("RouletteSpinCost", a => RouletteSpinCost.Apply(h, a[0]), Game);
            if (genetics) When("ArtifactDisabler", a => ArtifactDisabler.Apply(h, a[0]), Game);
            When("LockedItems", a => LockedItems.Apply(a[0], locked), Game);

            // Queued whatever the value, zero included, and the lambda ignores its assemblies; the
            // job waits on Game only for its timing.
            When("PhysicsCatchUpCap", a => PhysicsCatchUpCap.Apply(catchUp), Game);
            if (damageChain)
            {
                // Configure runs before Apply inside the one job, so the queue limit and drain
                // time are set before the patch goes in. GasolineChainFix is queued under the same
                // setting.
                When("DamageChainGuard", a => { DamageChainGuard.Configure(queueLimit, drainMs); DamageChainGuard.Apply(h, a[0]); }, Game);
                When("GasolineChainFix", a => GasolineChainFix.Apply(h, a[0]), Game);
            }
            if (blastChain) When("BlastChainCap", a => { BlastChainCap.Configure(blastDepth, blastBudget); BlastChainCap.Apply(h, a[0]); }, Game);
            When("StatUpdateLimit", a => StatUpdateLimit.Apply(h, a[0], statLimit), Game);

            if (errorGuards)
            {
                When("BlastTargetGuard", a => BlastTargetGuard.Apply(h, a[0]), Game);
                When("StatsRetryGuard", a => StatsRetryGuard.Apply(h, a[0]), Game);
                When("OverlapHitGuard", a => OverlapHitGuard.Apply(h, a[0]), Game);
                When("DotTickGuard", a => DotTickGuard.Apply(h, a[0]), Game);
                When("BulletHitGuard", a => BulletHitGuard.Apply(h, a[0]), Game);
            }
            // Waits on Game for timing only: the assembly it receives is unused, and the key comes
            // from FindEvaluateKey, called inside the job so a throw there is caught and logged
            // like any failed Apply.
            if (assets) When("AssetRedirect", a => AssetRedirect.Apply(h, AssetRedirect.FindEvaluateKey()), Game);
            if (stun) When("StunDurationFix", a => StunDurationFix.Apply(h, a[0]), Game);
            if (nullDccs) When("NullDccsPoolEntryFix", a => NullDccsPoolEntryFix.Apply(h, a[0]), Game);
            if (hookChurn)
            {
                When("InfernoHookChurnFix", a => InfernoHookChurnFix.Apply(h, a[0]), "Inferno.Skill_Misc.HookBehavior");
                When("RespawnHookChurnFix", a => RespawnHookChurnFix.Apply(h, a[0]), "PlayerRespawnSystem.PlayerRespawnSystemPlugin");
            }
            if (stuckSound)
            {
                // a[0] is the assembly defining AudioOverlapFix.SoundEnginePatcher and a[1] the
                // one defining AkSoundEngine; both must be loaded before it runs.
                When("StopSoundFix", a => StopSoundFix.Apply(h, a[0], a[1]), "AudioOverlapFix.SoundEnginePatcher", "AkSoundEngine");
                When("LunarPoolLoopStopFix", a => LunarPoolLoopStopFix.Apply(h), Game);
            }

            if (bubbets) When("BubbetsFix", a => BubbetsFix.Apply(h, a[0], a[1]), "BubbetsItems.Items.JelliedSoles", Game);
            if (linearDamage) When("LinearDamageFix", a => LinearDamageFix.Apply(h, a[0]), "LinearDamage.Tweaks.Items.FocusCrystal");
            if (dagger) When("DaggerOfFrenzyFix", a => DaggerOfFrenzyFix.Apply(h, a[0], a[1]), "Smite_Items.Equipment.DaggerOfFrenzy", Game);
            // FindHook runs inside the job, so if it throws, the failure is logged under this
            // job's name and the other jobs still apply.
            if (zetAspects) When("ZetAspectsDropFix", a => ZetAspectsDropFix.Apply(h, ZetAspectsDropFix.FindHook(a[0])), "TPDespair.ZetAspects.DropHooks");
            if (hypercrit) When("HypercritNullFix", a => HypercritNullFix.Apply(h, a[0]), "NotHypercrit.Crit");
            if (printToInventory) When("PrintToInventoryScrapperFix", a => PrintToInventoryScrapperFix.Apply(h, a[0]), "PrintToInventory.PrintToInventory");
            if (ichor) When("HallowedIchorTimerFix", a => HallowedIchorTimerFix.Apply(h, a[0], a[1]), "Sandswept.Items.Lunars.HallowedIchor", Game);

            if (mithrix) When("InfernoMithrixFix", a => InfernoMithrixFix.Apply(h, a[0]), "Inferno.Skill_Misc.Hooks");
            // One job serves both settings and queues when either is on; both flags go to Apply,
            // so one of them can be off.
            if (levelBoost || cooldown) When("InfernoScalingFix", a => InfernoScalingFix.Apply(h, a[0], levelBoost, cooldown), "Inferno.Skill_Misc.Hooks");
            if (theta) When("ThetaShieldLoopFix", a => ThetaShieldLoopFix.Apply(h, a[0], a[1]), "Sandswept.Enemies.ThetaConstruct.CastShield", Game);
            if (swift) When("SwiftImpactFix", a => SwiftImpactFix.Apply(h, a[0]), "EnemiesReturns.ModdedEntityStates.Swift.DeathState");
            if (flower)
            {
                When("FlowerRootFix", a => FlowerRootFix.Apply(h, a[0]), Game);
                When("ScepterFlowerFix", a => ScepterFlowerFix.Apply(h, a[0]), "AncientScepter.TreebotFlower2_2");
            }
            if (shaman) When("ShamanModelFix", a => ShamanModelFix.Apply(h, a[0]), "ShamanMod.Modules.Prefabs");
            if (skillSlots) When("SkillSlotsHudFix", a => SkillSlotsHudFix.Apply(h, a[0]), "ExtraSkillSlots.ExtraHud");

            if (lagTracer) When("LagTracer", a => LagTracer.Apply(h), Game);
            // Queued when either tracing or stuck-sound fixing is on, and both flags are passed
            // on. This lets the stuck-sound setting use SoundTracer even with its logging off.
            if (soundTracer || stuckSound) When("SoundTracer", a => SoundTracer.Apply(h, soundTracer, stuckSound), "AkSoundEngine", Game);
            if (hookTimer) When("HookTimer", a => HookTimer.Apply(), Game);
            if (bigHit) When("BigHitTracer", a => BigHitTracer.Apply(), Game);
            if (pileup) When("PhysicsPileupTracer", a => PhysicsPileupTracer.Apply(), Game);

            // Subscribing before the scan means an assembly loaded between the two steps is never
            // missed. One seen by both passes does no harm, since found keeps its first entry and
            // a job leaves pending before it runs.
            AppDomain.CurrentDomain.AssemblyLoad += (sender, args) => ApplyReady(new[] { args.LoadedAssembly });
            // The catch-up pass: assemblies loaded before Initialize raise no AssemblyLoad event,
            // so jobs whose types are already present run here.
            ApplyReady(AppDomain.CurrentDomain.GetAssemblies());
        }

        /// <summary>
        /// Only records the job. A job with no types would pass the All check in ApplyReady and run
        /// on the next pass, but every call above names at least one type.
        /// </summary>
        private static void When(string name, Action<Assembly[]> apply, params string[] types)
        {
            lock (gate) pending.Add(new Job { Name = name, Types = types, Apply = apply });
        }

        // Notes which waited-for types the assemblies define, then applies each job whose types
        // are all found. A job leaves the list before it runs, so it runs once even when applying
        // it loads another assembly.
        private static void ApplyReady(Assembly[] loaded)
        {
            // Jobs are collected under the lock and run after it is released, so no fix code runs
            // while gate is held.
            var ready = new List<KeyValuePair<Job, Assembly[]>>();
            lock (gate)
            {
                // Only distinct names that are still unfound are looked up: once RoR2.Run is in
                // found, later loads no longer check any assembly for it.
                foreach (var type in pending.SelectMany(j => j.Types).Distinct().Where(t => !found.ContainsKey(t)).ToArray())
                {
                    // In the first pass, the first assembly in GetAssemblies order that defines
                    // the type is taken; on a load event, loaded holds just the new assembly.
                    var assembly = loaded.FirstOrDefault(a => Defines(a, type));
                    if (assembly != null) found[type] = assembly;
                }
                // ToArray takes a snapshot because pending.Remove inside the loop would otherwise
                // change the list being enumerated and throw.
                foreach (var job in pending.Where(j => j.Types.All(found.ContainsKey)).ToArray())
                {
                    pending.Remove(job);
                    // Builds the assembly array in the job's own Types order, which is what the
                    // a[0] and a[1] indexes in Initialize rely on.
                    ready.Add(new KeyValuePair<Job, Assembly[]>(job, job.Types.Select(t => found[t]).ToArray()));
                }
            }
            foreach (var pair in ready)
            {
                // Each job has its own try, so one failure does not stop the others. A failed job
                // has already left pending and is not tried again.
                try { pair.Key.Apply(pair.Value); }
                catch (Exception e) { Log.LogError(pair.Key.Name + " failed to apply: " + e); }
            }
        }

        private static bool Defines(Assembly assembly, string type)
        {
            // Dynamic assemblies are skipped. Any exception from the lookup counts as "not
            // defined", so one unreadable assembly does not stop the scan of the rest.
            try { return !assembly.IsDynamic && assembly.GetType(type, false) != null; }
            catch { return false; }
        }
    }
}
