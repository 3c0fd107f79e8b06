/*
 * Filters hook installs down to a fixed list of hot-path game methods and records which
 * replacement method each one was hooked with. OnHook is the entry point called for each hook
 * install and passes the source and replacement to Note. Note rejects a hook first by its bare
 * method name, then by its full "Type::Name" key, and appends new replacements under a lock.
 * Snapshot gives readers a copy of the recorded pairs, and ResetForTest empties both collections
 * together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MonoMod.RuntimeDetour;

namespace CompatShield
{
    // Records the methods that hooks are installed with on a fixed set of
    // hot-path game methods, keyed by "DeclaringType::Name".
    public static class HookTimerCapture
    {
        internal static bool Installed;

        private static readonly object gate = new object();
        /// <summary>
        /// The list keeps insertion order and can hold several replacements under one key, while
        /// the set records each replacement method only once across all keys, so a method used to
        /// hook two targets is listed under the first key only.
        /// </summary>
        private static readonly List<KeyValuePair<string, MethodBase>> seen
            = new List<KeyValuePair<string, MethodBase>>();
        private static readonly HashSet<MethodBase> seenSet = new HashSet<MethodBase>();

        internal static readonly string[] Paths = new[]
        {
            // Hot paths only.
            "RoR2.CharacterBody::RecalculateStats",
            "RoR2.CharacterBody::FixedUpdate",
            "RoR2.CharacterBody::OnInventoryChanged",
            "RoR2.CharacterBody::AddTimedBuff",
            "RoR2.CharacterBody::OnSkillActivated",
            "RoR2.CharacterBody::OnBuffFirstStackGained",
            "RoR2.CharacterBody::OnBuffFinalStackLost",
            "RoR2.CharacterBody::UpdateAllTemporaryVisualEffects",
            "RoR2.CharacterBody::UpdateBuffs",
            "RoR2.CharacterBody::AddBuff",
            "RoR2.CharacterBody::RemoveBuff",
            "RoR2.CharacterBody::SetBuffCount",
            "RoR2.HealthComponent::TakeDamage",
            "RoR2.HealthComponent::TakeDamageProcess",
            "RoR2.HealthComponent::Heal",
            "RoR2.HealthComponent::UpdateLastHitTime",
            "RoR2.HealthComponent::ServerFixedUpdate",
            "RoR2.GlobalEventManager::OnHitEnemy",
            "RoR2.GlobalEventManager::ProcessHitEnemy",
            "RoR2.GlobalEventManager::OnHitAll",
            "RoR2.GlobalEventManager::OnHitAllProcess",
            "RoR2.GlobalEventManager::OnCharacterDeath",
            "RoR2.CharacterModel::UpdateOverlays",
            "RoR2.CharacterMaster::OnInventoryChanged",
            "RoR2.EquipmentSlot::UpdateTargets",
            "RoR2.EquipmentSlot::Update",
            "RoR2.UI.SkillIcon::LateUpdate",
            "RoR2.UI.HealthBar::UpdateBarInfos",
            "RoR2.DotController::InflictDot",
            "RoR2.DotController::AddDot",
            "RoR2.DeathRewards::OnKilledServer",
            "RoR2.SetStateOnHurt::OnTakeDamageServer",
            "RoR2.BulletAttack::Fire",
            "RoR2.OverlapAttack::Fire",
            "RoR2.BlastAttack::Fire",
            "RoR2.Projectile.ProjectileManager::FireProjectile",
            "RoR2.Run::FixedUpdate",
            "RoR2.EntityStateMachine::FixedUpdate",
            "RoR2.CharacterAI.BaseAI::FixedUpdate",
        };

        /// <summary>
        /// Keys carry no parameter types, so every overload of a listed method matches. The names
        /// set keeps only the part after "::", for example "LateUpdate" from
        /// "RoR2.UI.SkillIcon::LateUpdate", and the several FixedUpdate entries collapse into one
        /// name.
        /// </summary>
        private static readonly HashSet<string> keys = new HashSet<string>(Paths, StringComparer.Ordinal);
        // Fast reject for every hook in the process (the vast majority).
        private static readonly HashSet<string> names =
            new HashSet<string>(Paths.Select(p => p.Substring(p.IndexOf("::", StringComparison.Ordinal) + 2)),
                StringComparer.Ordinal);

        internal static bool OnHook(Hook hook, MethodBase from, MethodBase to, object target)
        {
            // Any exception from recording is swallowed so it cannot reach the hook install.
            try { Note(from, to); } catch { }
            return true; // never cancel the real (hooked) install
        }

        internal static void Note(MethodBase from, MethodBase to)
        {
            // Checking the bare name first costs one hash lookup and builds no string for the many
            // unrelated hooks.
            if (from == null || to == null || !names.Contains(from.Name)) return;
            var t = from.DeclaringType;
            if (t == null) return;
            // FullName writes nested types with '+', so the key only matches when the type's full
            // name equals the text before "::" in Paths.
            string key = t.FullName + "::" + from.Name;
            if (!keys.Contains(key)) return;
            lock (gate)
            {
                // A re-applied hook would otherwise record the same method again.
                if (seenSet.Add(to)) seen.Add(new KeyValuePair<string, MethodBase>(key, to));
            }
        }

        internal static KeyValuePair<string, MethodBase>[] Snapshot()
        {
            // Copying under the lock gives the caller an array that later Note calls will not
            // change.
            lock (gate) return seen.ToArray();
        }

        internal static void ResetForTest()
        {
            // Both collections are cleared under one lock so Note never sees the set and list out
            // of step.
            lock (gate) { seen.Clear(); seenSet.Clear(); }
        }
    }
}
