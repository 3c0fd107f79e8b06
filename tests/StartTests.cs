/*
 * Starts the host on a fresh temporary root, then reads what it logs and the CompatShield.cfg it
 * writes. The tests check that a fresh start writes every key with its default and that a job
 * switched off in the file is skipped. They also check that a plug-in failing to load does not
 * stop the start, and that an old-layout file is moved into the new sections before its values are
 * read.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CompatShield.Tests
{
    // Each test starts the host in a process of its own, so the start runs from a fresh state.
    public class StartTests
    {
        /// <summary>
        /// A new directory per call, named from a GUID, so no test reads a file another one left.
        /// </summary>
        private static string NewRoot() => Path.Combine(Path.GetTempPath(), "cs-host-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Line ends are turned into \n so the header and key searches below work whichever line
        /// ending the file was written with.
        /// </summary>
        private static string Settings(string root) => File.ReadAllText(Path.Combine(root, "BepInEx", "config", "CompatShield.cfg")).Replace("\r\n", "\n");

        // Every key of the settings table with its default, by section.
        private static readonly string[][] Defaults =
        {
            new[] { "1. Spawns and Enemies", "SpawnCreditMultiplier = 1", "MonsterLimit = 0", "PrinterSpawnMultiplier = 1",
                "ScrapperSpawnMultiplier = 1", "DroneCombinerSpawnMultiplier = 1", "DroneSpawnMultiplier = 1",
                "DroneNoMinimumStage = False", "DroneHealthMultiplier = 1", "HardEnemyCap = 0" },
            new[] { "2. Artifact of Sacrifice", "DropChanceMultiplier = 1", "KeepInteractables = ", "KeptInteractableWeight = 1",
                "ShareSuiteSacrificeCreditFix = True" },
            new[] { "3. Balance", "AcolyteAttackSpeedMultiplier = 1", "RouletteSpinCost = True", "DisableGenetics = True", "LockedItems = " },
            new[] { "4. Lag and Hang Protection", "PhysicsCatchUpCap = 0", "DamageChainGuard = True", "DamageChainQueueLimit = 256",
                "DamageChainDrainMs = 4", "BlastChainCap = True", "BlastChainMaxDepth = 4", "BlastChainBudgetMs = 100", "StatUpdateLimit = 0" },
            new[] { "5. Error and Crash Protection", "ErrorLoopGuards = True", "MovedAssetRedirect = True", "StunDurationFix = True",
                "NullDccsPoolEntryFix = True", "HookChurnFixes = True", "StuckSoundFixes = True" },
            new[] { "6. Item Mod Fixes", "BubbetsItemsFix = True", "LinearDamageFocusCrystalFix = True", "DaggerOfFrenzyGuard = True",
                "ZetAspectsDropFix = True", "HypercritNullFix = True", "PrintToInventoryScrappers = True", "HallowedIchorTimerFix = True" },
            new[] { "7. Enemy and Survivor Mod Fixes", "InfernoMithrixFix = True", "InfernoLevelBoostFix = True", "InfernoCooldownScalingFix = True",
                "ThetaShieldLoopFix = True", "SwiftImpactFix = True", "RexFlowerFixes = True", "ShamanModelFix = True", "ExtraSkillSlotsHudFix = True" },
            new[] { "8. Diagnostics", "LagTracer = False", "SoundTracer = False", "HookTimer = False", "BigHitTracer = False", "PhysicsPileupTracer = False" },
        };

        [Fact]
        public void FreshStartWritesEveryKeyWithItsDefault()
        {
            var root = NewRoot();
            // No settings text is passed, so the host starts without a file and writes the whole
            // table itself.
            var log = GameFixture.RunHost(root, null);
            var text = Settings(root);
            foreach (var section in Defaults)
            {
                // The header must be followed by a newline, so a section whose name begins
                // another's cannot match early.
                var start = text.IndexOf("[" + section[0] + "]\n", StringComparison.Ordinal);
                Assert.True(start >= 0, section[0]);
                // A section's body runs to the next line starting with '[', or to the end of the
                // text for the last section.
                var end = text.IndexOf("\n[", start + 1, StringComparison.Ordinal);
                var body = end < 0 ? text.Substring(start) : text.Substring(start, end - start);
                // Each key is matched as a whole line, so "KeepInteractables = " passes only with
                // an empty value.
                foreach (var line in section.Skip(1)) Assert.Contains("\n" + line + "\n", body);
                // Counting the non-comment "key = value" lines proves the section has no keys
                // beyond those listed.
                Assert.Equal(section.Length - 1, body.Split('\n').Count(l => l.Contains(" = ") && !l.StartsWith("#")));
            }
            // Only lines starting with '[' count as headers, so the file must hold exactly the
            // eight sections listed.
            Assert.Equal(Defaults.Length, text.Split('\n').Count(l => l.StartsWith("[")));
            // The log must show the stun job applied, a run started and a run ended.
            Assert.Contains("Freeze/stun", log);
            Assert.Contains("run start", log);
            Assert.Contains("run end", log);
        }

        [Fact]
        public void A_JobSwitchedOffInTheFileIsNotApplied()
        {
            var log = GameFixture.RunHost(NewRoot(), "[5. Error and Crash Protection]\nStunDurationFix = false\n");
            // Switching off StunDurationFix drops only its own line; the null dccs job in the same
            // section still runs.
            Assert.DoesNotContain("Freeze/stun", log);
            Assert.Contains("Null dccs fix", log);
        }

        [Fact]
        public void A_PlugInThatFailsToWakeIsLoggedAndTheStartGoesOn()
        {
            // With ShamanModelFix off, the Shaman plug-in fails to load. The error is logged, and
            // later start steps (Genetics hidden, run end) still happen.
            var log = GameFixture.RunHost(NewRoot(), "[7. Enemy and Survivor Mod Fixes]\nShamanModelFix = false\n");
            Assert.Contains("Error loading [ShamanMod.ShamanPlugin] : Field not found: 'RoR2.CharacterModel.invisibilityCount'.", log);
            Assert.Contains("Artifact of Genetics: hidden from the lobby (2 choice(s))", log);
            Assert.Contains("run end", log);
        }

        [Fact]
        public void OldFileIsMigratedBeforeItsValuesAreRead()
        {
            var root = NewRoot();
            // The old layout holds PhysicsCatchUpCap under a [Performance] section.
            var log = GameFixture.RunHost(root, "[Performance]\nPhysicsCatchUpCap = 0.1\n");
            Assert.Contains("Config: moved 1 settings into the new categories", log);
            // The moved 0.1 is the value that gets read, shown as 0.10 s. A backup file is kept
            // next to the settings file, and the old section is gone from it.
            Assert.Contains("Physics catch-up cap: from each run start, a frame runs at most 0.10 s", log);
            Assert.True(File.Exists(Path.Combine(root, "BepInEx", "config", "CompatShield.cfg" + ConfigMigration.BackupSuffix)));
            Assert.DoesNotContain("[Performance]", Settings(root));
        }
    }
}
