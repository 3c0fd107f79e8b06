/*
 * Moves settings from the old section and key layout of a BepInEx config file into numbered
 * categories, and makes sure the file on disk matches what was bound. Run reads the file, has
 * Migrate rewrite its text from the Moves table, and writes the result after a one-time backup.
 * Migrate works on text alone and merges several old keys onto one new key, keeping an explicit
 * false. EnsureSaved saves through SaveConfig, checks the file with Matches, and rewrites it with
 * WriteDirectly from the ConfigFile's own entries if it is out of date. Failures in Run and
 * EnsureSaved are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;

namespace CompatShield
{
    public static class ConfigMigration
    {
        /// <summary>
        /// Appended to the config path to name the backup copy that Run makes before rewriting.
        /// </summary>
        internal const string BackupSuffix = ".before-categories";

        internal static void Run(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                var text = File.ReadAllText(path);
                var migrated = Migrate(text, out int moved);
                // No line matched the Moves table, so the file is left as it was and no backup is
                // made.
                if (moved == 0) return;
                // The backup is made once only: an existing file with the suffix is kept, so a
                // later migration never replaces the earliest copy.
                if (!File.Exists(path + BackupSuffix)) File.Copy(path, path + BackupSuffix);
                // UTF8Encoding(false) writes no byte order mark; the text has \n line endings
                // because Migrate normalised them.
                File.WriteAllText(path, migrated, new UTF8Encoding(false));
                CompatShieldPatcher.Log.LogInfo("Config: moved " + moved
                    + " settings into the new categories and kept their values (old file saved as "
                    + Path.GetFileName(path) + BackupSuffix + ")");
            }
            catch (Exception ex)
            {
                // A read, copy or write failure ends here and is only logged, so the launch
                // continues.
                CompatShieldPatcher.Log.LogError("Config: couldn't move settings into the new categories, "
                    + "moved ones are on their defaults this launch: " + ex);
            }
        }

        /// <summary>
        /// Returns the rewritten text and, through moved, how many old-key lines were taken out.
        /// Matched lines are dropped and their values gathered per target section and key. Each
        /// target not already somewhere in the file is then appended as a header plus one line. A
        /// target already present keeps its current value, and the gathered value is discarded.
        /// </summary>
        internal static string Migrate(string text, out int moved)
        {
            moved = 0;
            var byOld = new Dictionary<string, string[]>();
            // Section and key are joined with \0 so the pair forms one lookup key.
            foreach (var move in Moves) byOld[move[0] + "\0" + move[1]] = move;

            // rest keeps the lines that stay, existing records every section and key seen,
            // incoming holds the merged value per target, and layout keeps each target in the
            // order first met.
            var rest = new List<string>();
            var existing = new HashSet<string>();
            var incoming = new Dictionary<string, string>();
            var layout = new List<string[]>();

            // Lines before any header fall under the empty section name.
            string section = "";
            foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                var trimmed = raw.Trim();
                // Blank lines and # comments are kept, including description comments above a
                // moved key, which stay in the old section.
                if (trimmed.Length == 0 || trimmed.StartsWith("#")) { rest.Add(raw); continue; }
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    section = trimmed.Substring(1, trimmed.Length - 2);
                    rest.Add(raw);
                    continue;
                }
                // Splitting only at the first '=' keeps values that contain '=' whole; a line with
                // no '=' is kept as is.
                var split = trimmed.Split(new[] { '=' }, 2);
                if (split.Length != 2) { rest.Add(raw); continue; }
                var key = split[0].Trim();
                var value = split[1].Trim();
                // Every key counts as existing, moved or not. The append step skips any target
                // whose section and key are already in the file.
                existing.Add(section + "\0" + key);
                if (!byOld.TryGetValue(section + "\0" + key, out var move)) { rest.Add(raw); continue; }

                moved++;
                // An empty fourth column keeps the old key name; otherwise the key is renamed, as
                // GasolineChainFix becomes DamageChainGuard.
                var newKey = move[3].Length > 0 ? move[3] : move[1];
                var target = move[2] + "\0" + newKey;
                // Two settings landing on one keep the off: an off the player
                // wrote should hold.
                if (incoming.TryGetValue(target, out var current))
                    incoming[target] = IsFalse(current) || IsFalse(value) ? "false" : current;
                else
                {
                    // Example: BlastTargetGuard = true, then StatsRetryGuard = false, both target
                    // ErrorLoopGuards in 5. Error and Crash Protection; the first stores true and
                    // the second turns it to false. Only the first arrival adds a layout entry, so
                    // the target is written once.
                    incoming[target] = value;
                    layout.Add(new[] { move[2], newKey, target });
                }
            }

            // With nothing moved, the input comes back unchanged, original line endings included.
            if (moved == 0) return text;

            // TrimEnd drops trailing blank lines, so one newline separates the kept text from the
            // appended blocks, each of which starts with a blank line.
            var settings = new StringBuilder(string.Join("\n", rest.ToArray()).TrimEnd());
            settings.Append("\n");
            // Each target gets its own header line, so two targets in one category repeat that
            // header; Matches counts a repeated header as out of date.
            foreach (var slot in layout)
                if (!existing.Contains(slot[2]))
                    settings.Append("\n[" + slot[0] + "]\n" + slot[1] + " = " + incoming[slot[2]] + "\n");
            return settings.ToString();
        }

        /// <summary>
        /// Case-insensitive, so False and FALSE also count as off; any other text, an empty value
        /// included, does not.
        /// </summary>
        private static bool IsFalse(string value) => string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Each row holds old section, old key, new section and new key, where an empty new key
        /// keeps the old name. Rows that share a new section and key are merged by Migrate.
        /// </summary>
        internal static readonly string[][] Moves =
        {
            new[] { "Spawns", "SpawnCreditMultiplier", Cat.Spawns, "" },
            new[] { "Multitudes", "MonsterLimit", Cat.Spawns, "" },
            new[] { "Spawns", "PrinterSpawnMultiplier", Cat.Spawns, "" },
            new[] { "Spawns", "ScrapperSpawnMultiplier", Cat.Spawns, "" },
            new[] { "Spawns", "DroneSpawnMultiplier", Cat.Spawns, "" },
            new[] { "Spawns", "DroneCombinerSpawnMultiplier", Cat.Spawns, "" },
            new[] { "Spawns", "DroneNoMinimumStage", Cat.Spawns, "" },
            new[] { "Spawns", "DroneHealthMultiplier", Cat.Spawns, "" },
            new[] { "Sacrifice", "DropChanceMultiplier", Cat.Sacrifice, "" },
            new[] { "Sacrifice", "KeepInteractables", Cat.Sacrifice, "" },
            new[] { "Sacrifice", "KeptInteractableWeight", Cat.Sacrifice, "" },
            new[] { "Fixes", "ShareSuiteSacrificeCreditFix", Cat.Sacrifice, "" },
            new[] { "Survivors", "AcolyteAttackSpeedMultiplier", Cat.Balance, "" },
            new[] { "Fixes", "RouletteSpinCost", Cat.Balance, "" },
            new[] { "Artifacts", "DisableGenetics", Cat.Balance, "" },
            new[] { "Performance", "PhysicsCatchUpCap", Cat.Lag, "" },
            new[] { "Fixes", "DamageChainGuard", Cat.Lag, "" },
            new[] { "Fixes", "GasolineChainFix", Cat.Lag, "DamageChainGuard" },
            new[] { "Performance", "DamageChainQueueLimit", Cat.Lag, "" },
            new[] { "Performance", "DamageChainDrainMs", Cat.Lag, "" },
            new[] { "Fixes", "BlastChainCap", Cat.Lag, "" },
            new[] { "Performance", "BlastChainMaxDepth", Cat.Lag, "" },
            new[] { "Performance", "BlastChainBudgetMs", Cat.Lag, "" },
            new[] { "Fixes", "BlastTargetGuard", Cat.Errors, "ErrorLoopGuards" },
            new[] { "Fixes", "StatsRetryGuard", Cat.Errors, "ErrorLoopGuards" },
            new[] { "Fixes", "OverlapHitGuard", Cat.Errors, "ErrorLoopGuards" },
            new[] { "Fixes", "DotTickGuard", Cat.Errors, "ErrorLoopGuards" },
            new[] { "Fixes", "BulletHitGuard", Cat.Errors, "ErrorLoopGuards" },
            new[] { "Fixes", "OutdatedHookGuard", Cat.Errors, "" },
            new[] { "Fixes", "MovedAssetRedirect", Cat.Errors, "" },
            new[] { "Fixes", "BrokenHandlerGuard", Cat.Errors, "" },
            new[] { "Fixes", "StunDurationFix", Cat.Errors, "" },
            new[] { "Fixes", "NullDccsPoolEntryFix", Cat.Errors, "" },
            new[] { "Fixes", "InfernoHookChurnFix", Cat.Errors, "HookChurnFixes" },
            new[] { "Fixes", "RespawnHookChurnFix", Cat.Errors, "HookChurnFixes" },
            new[] { "Fixes", "AudioOverlapStopFix", Cat.Errors, "StuckSoundFixes" },
            new[] { "Fixes", "OrphanLoopGuard", Cat.Errors, "StuckSoundFixes" },
            new[] { "Fixes", "LunarPoolLoopStopFix", Cat.Errors, "StuckSoundFixes" },
            new[] { "Fixes", "BubbetsItemsFix", Cat.Items, "" },
            new[] { "Fixes", "TinkersSatchelItemIsolation", Cat.Items, "TinkersSatchelFixes" },
            new[] { "Fixes", "TinkersSatchelLanguageFix", Cat.Items, "TinkersSatchelFixes" },
            new[] { "Fixes", "LinearDamageFocusCrystalFix", Cat.Items, "" },
            new[] { "Fixes", "DaggerOfFrenzyGuard", Cat.Items, "" },
            new[] { "Fixes", "ZetAspectsDropFix", Cat.Items, "" },
            new[] { "Fixes", "HypercritNullFix", Cat.Items, "" },
            new[] { "Fixes", "PrintToInventoryScrappers", Cat.Items, "" },
            new[] { "Fixes", "InfernoMithrixFix", Cat.Enemies, "" },
            new[] { "Fixes", "InfernoLevelBoostFix", Cat.Enemies, "" },
            new[] { "Fixes", "InfernoCooldownScalingFix", Cat.Enemies, "" },
            new[] { "Fixes", "ThetaShieldLoopFix", Cat.Enemies, "" },
            new[] { "Fixes", "SwiftImpactFix", Cat.Enemies, "" },
            new[] { "Fixes", "FlowerRootFix", Cat.Enemies, "RexFlowerFixes" },
            new[] { "Fixes", "ScepterFlowerOwnerFix", Cat.Enemies, "RexFlowerFixes" },
            new[] { "Fixes", "ShamanModelFix", Cat.Enemies, "" },
            new[] { "Fixes", "ExtraSkillSlotsHudFix", Cat.Enemies, "" },
            new[] { "Fixes", "PaladinMaterialsFix", Cat.Enemies, "" },
            new[] { "Diagnostics", "LagTracer", Cat.Diagnostics, "" },
            new[] { "Diagnostics", "SoundTracer", Cat.Diagnostics, "" },
        };

        /// <summary>
        /// Category names used as new section headers; their leading numbers make WriteDirectly's
        /// sort by name list them in this order.
        /// </summary>
        internal static class Cat
        {
            internal const string Spawns = "1. Spawns and Enemies";
            internal const string Sacrifice = "2. Artifact of Sacrifice";
            internal const string Balance = "3. Balance";
            internal const string Lag = "4. Lag and Hang Protection";
            internal const string Errors = "5. Error and Crash Protection";
            internal const string Items = "6. Item Mod Fixes";
            internal const string Enemies = "7. Enemy and Survivor Mod Fixes";
            internal const string Diagnostics = "8. Diagnostics";
        }

        /// <summary>
        /// A replaceable save step that calls ConfigFile.Save by default; EnsureSaved saves only
        /// through this field.
        /// </summary>
        internal static Action<ConfigFile> SaveConfig = c => c.Save();

        // Saves, then checks the file against what Bind left the entries
        // holding and writes it directly if the save didn't bring it up to date.
        internal static void EnsureSaved(ConfigFile cfg)
        {
            try
            {
                SaveConfig(cfg);
                // A saved file that already passes Matches needs nothing more.
                if (Matches(File.ReadAllText(cfg.ConfigFilePath), cfg)) return;

                // The Harmony patch owners on ConfigFile.Save are read only for the log message,
                // to name the patches on the save.
                var owners = Harmony.GetPatchInfo(typeof(ConfigFile).GetMethod("Save"))?.Owners;
                WriteDirectly(cfg);
                CompatShieldPatcher.Log.LogWarning("Config: BepInEx's save didn't update the file, so"
                    + " CompatShield wrote it itself (patches on the save: "
                    + (owners == null || owners.Count == 0 ? "none" : string.Join(", ", owners)) + ")");
            }
            catch (Exception ex)
            {
                // Any exception, from the save, the read, the reflection lookup or the direct
                // write, ends here as a warning.
                CompatShieldPatcher.Log.LogWarning("Config: couldn't tidy the settings file, so "
                    + "new settings may not show in the mod manager. Values still apply: " + ex.Message);
            }
        }

        // File is current when each section header appears once and holds a
        // setting, and every entry Bind made has its setting in its section.
        internal static bool Matches(string text, ConfigFile cfg)
        {
            // sections counts each header's occurrences, keys holds section plus key for every
            // setting line, and used lists the sections holding at least one setting.
            var sections = new Dictionary<string, int>();
            var keys = new HashSet<string>();
            var used = new HashSet<string>();
            string section = "";
            foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                var trimmed = raw.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("#")) continue;
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    section = trimmed.Substring(1, trimmed.Length - 2);
                    sections.TryGetValue(section, out var seen);
                    sections[section] = seen + 1;
                    continue;
                }
                var equals = trimmed.IndexOf('=');
                // equals > 0 needs a non-empty name before '='; a setting above any header is
                // recorded under the empty section.
                if (equals > 0) { keys.Add(section + "\0" + trimmed.Substring(0, equals).Trim()); used.Add(section); }
            }

            // Example: [A] holding x = 1 plus an empty [B] gives two sections but one used, so the
            // file fails. A setting above any header adds the empty section to used only, which
            // also breaks the count. Repeated headers fail the second test, and a bound definition
            // with no line fails the third.
            return sections.Count == used.Count
                && sections.Values.All(n => n == 1)
                && cfg.Keys.All(d => keys.Contains(d.Section + "\0" + d.Key));
        }

        // Writes the settings file in the standard format, one section at a time.
        private static void WriteDirectly(ConfigFile cfg)
        {
            // Overwrites the file without a byte order mark. Sections are sorted by name, and
            // entries within a section keep the order cfg.Keys gives.
            using (var writer = new StreamWriter(cfg.ConfigFilePath, false, new UTF8Encoding(false)))
                foreach (var section in cfg.Keys.GroupBy(d => d.Section).OrderBy(g => g.Key))
                {
                    writer.WriteLine("[" + section.Key + "]");
                    foreach (var def in section)
                    {
                        var entry = cfg[def];
                        // A blank line before each entry sets its description comments apart from
                        // the previous setting; the one after each section separates sections.
                        writer.WriteLine();
                        entry.WriteDescription(writer);
                        writer.WriteLine(def.Key + " = " + entry.GetSerializedValue());
                    }
                    writer.WriteLine();
                }
        }
    }
}
