/*
 * Tests the rewrite of CompatShield's config file from its old section names into numbered
 * categories, on temporary files and plain strings. The tests cover which settings move and how
 * they merge, that the backup of the first old file is never overwritten, that a current file is
 * left alone, and that EnsureSaved writes the file itself when the normal save leaves it stale.
 * LogCapture gathers only the log lines written inside its using block.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using Xunit;

namespace CompatShield.Tests
{
    public class ConfigMigrationTests
    {
        /// <summary>
        /// Each call makes its own directory under a new GUID, so tests never share a config file
        /// or its backup.
        /// </summary>
        private static string TempFile(string text)
        {
            var dir = Path.Combine(Path.GetTempPath(), "cs-cfg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "CompatShield.cfg");
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void OldFileMovesIntoNumberedSectionsAndGuardsMergeWithOffWinning()
        {
            // Six settings are known here, the multiplier and five guards; UnknownSetting is not
            // counted but must survive. One guard is FALSE, so the merged ErrorLoopGuards comes
            // out false.
            var path = TempFile("[Spawns]\nSpawnCreditMultiplier = 1.5\n\n[Fixes]\nBlastTargetGuard = true\n"
                + "StatsRetryGuard = FALSE\nOverlapHitGuard = true\nDotTickGuard = true\nBulletHitGuard = true\n"
                + "UnknownSetting = 3\n");
            using (var log = new LogCapture())
            {
                ConfigMigration.Run(path);
                Assert.True(log.Has("Config: moved 6 settings into the new categories"));
            }
            var text = File.ReadAllText(path);
            Assert.Contains("[1. Spawns and Enemies]\nSpawnCreditMultiplier = 1.5", text);
            Assert.Contains("[5. Error and Crash Protection]\nErrorLoopGuards = false", text);
            Assert.Contains("UnknownSetting = 3", text);
            Assert.DoesNotContain("BlastTargetGuard", text);
            // Splitting on the name gives one more piece than it has matches, so 1 means
            // ErrorLoopGuards is written exactly once.
            Assert.Equal(1, text.Split("ErrorLoopGuards").Length - 1);

            // The backup keeps the file from before the first move, even when a later start
            // moves settings again.
            var backup = File.ReadAllText(path + ConfigMigration.BackupSuffix);
            Assert.Contains("BlastTargetGuard = true", backup);
            // An old-style section added after the first move makes the second Run move settings
            // again, which must leave the first run's backup alone.
            File.AppendAllText(path, "\n[Diagnostics]\nLagTracer = true\n");
            ConfigMigration.Run(path);
            Assert.Equal(backup, File.ReadAllText(path + ConfigMigration.BackupSuffix));
            Assert.Contains("[8. Diagnostics]\nLagTracer = true", File.ReadAllText(path));
        }

        [Fact]
        public void CurrentFileIsLeftUntouched()
        {
            // CRLF line ends in an already numbered section; the file must come back byte for
            // byte, with no backup made.
            var current = "[4. Lag and Hang Protection]\r\nPhysicsCatchUpCap = 0.1\r\n";
            var path = TempFile(current);
            ConfigMigration.Run(path);
            Assert.Equal(current, File.ReadAllText(path));
            Assert.False(File.Exists(path + ConfigMigration.BackupSuffix));
        }

        [Fact]
        public void A_NewerSettingInTheFileWinsOverTheMovedOne()
        {
            var text = ConfigMigration.Migrate("[Spawns]\nMonsterLimit = 1\n[Multitudes]\nMonsterLimit = 70\n"
                + "[1. Spawns and Enemies]\nMonsterLimit = 80\n", out int moved);
            // The old [Spawns] 1, the old [Multitudes] 70 and the new section's 80 all name
            // MonsterLimit; the file's 80 must stay once and 70 vanish, with moved at 1.
            Assert.Equal(1, moved);
            Assert.Equal(1, text.Split("MonsterLimit = 80").Length - 1);
            Assert.DoesNotContain("MonsterLimit = 70", text);
        }

        [Fact]
        public void EnsureSavedWritesTheFileItselfWhenTheSaveDidNothing()
        {
            // The same section appears twice and DisableGenetics is false against a bound default
            // of true, so the written file must keep the value that was read.
            var path = TempFile("[3. Balance]\nDisableGenetics = false\n[3. Balance]\nLockedItems = Hoof\n");
            var cfg = new ConfigFile(path, true);
            var genetics = cfg.Bind(ConfigMigration.Cat.Balance, "DisableGenetics", true, "Keeps Genetics off.");
            cfg.Bind(ConfigMigration.Cat.Diagnostics, "LagTracer", false, "Logs lag.");
            var save = ConfigMigration.SaveConfig;
            // A no-op save stands in for a BepInEx save that leaves the file as it was; the real
            // one is put back in finally.
            ConfigMigration.SaveConfig = c => { };
            try
            {
                using (var log = new LogCapture())
                {
                    ConfigMigration.EnsureSaved(cfg);
                    Assert.True(log.Has("Config: BepInEx's save didn't update the file, so CompatShield wrote it itself (patches on the save: none)"));
                }
            }
            finally { ConfigMigration.SaveConfig = save; }
            var text = File.ReadAllText(path);
            Assert.True(ConfigMigration.Matches(text, cfg));
            Assert.False(genetics.Value);
            Assert.Contains("# Keeps Genetics off.", text);
            // A capital F shows the line was written from the bound entry, not kept from the
            // lowercase original.
            Assert.Contains("DisableGenetics = False", text);
            // LagTracer was bound but absent from the file, so its section appears only if
            // EnsureSaved wrote every binding.
            Assert.Contains("[8. Diagnostics]", text);

            // With a working save nothing is logged and the file still matches.
            using (var log = new LogCapture())
            {
                ConfigMigration.EnsureSaved(cfg);
                Assert.Empty(log.Lines);
            }
            Assert.True(ConfigMigration.Matches(File.ReadAllText(path), cfg));
        }
    }
}
