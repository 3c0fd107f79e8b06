// Stand-in for Inferno's Hooks (Inferno.Skill_Misc): its Mithrix hooks (a bigger pillar and a
// quicker dash), the pillar reset hook, the Level and Difficulty Boost (an IL hook of the run's
// ambient level) and the Enemy Cooldown Reduction Scaling (a stat hook). Its faults: the slam
// hooks read the pillar's ghost from ghostPrefab, which the game leaves empty now; the boost looks
// only for the game's own level cap; the cooldown bonus goes into the pool that lengthens
// cooldowns.
using System.Runtime.CompilerServices;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace Inferno.Skill_Misc
{
    public static class Hooks
    {
        public static Vector3 pillarScale = new Vector3(2f, 2f, 2f);
        public static float dashSpeedUp = 2f;
        public static float levelBoost = 3f;
        public static float cooldownScalingPerStage = 0.1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WeaponSlam(On.EntityStates.BrotherMonster.WeaponSlam.orig_OnEnter orig, EntityStates.BrotherMonster.WeaponSlam self)
        {
            var prefab = EntityStates.BrotherMonster.WeaponSlam.pillarProjectilePrefab;
            prefab.transform.localScale = pillarScale;
            var ghost = prefab.GetComponent<ProjectileController>().ghostPrefab;
            ghost.transform.localScale = pillarScale;
            orig(self);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CleanupPillar(On.EntityStates.BrotherMonster.WeaponSlam.orig_OnEnter orig, EntityStates.BrotherMonster.WeaponSlam self)
        {
            var prefab = EntityStates.BrotherMonster.WeaponSlam.pillarProjectilePrefab;
            prefab.transform.localScale = Vector3.one;
            var ghost = prefab.GetComponent<ProjectileController>().ghostPrefab;
            ghost.transform.localScale = Vector3.one;
            orig(self);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SlideIntro(On.EntityStates.BrotherMonster.SlideIntroState.orig_OnEnter orig, EntityStates.BrotherMonster.SlideIntroState self)
        {
            orig(self);
            self.duration /= dashSpeedUp;
        }

        // Puts the boost on the level in front of the level cap's read.
        public static void Ambient(ILContext il)
        {
            var c = new ILCursor(il);
            if (c.TryGotoNext(MoveType.Before, [MethodImpl(MethodImplOptions.NoInlining)] (Instruction x) =>
                    x.OpCode == OpCodes.Ldsfld && x.Operand is FieldReference f && f.Name == "levelCap" && f.DeclaringType.FullName == "RoR2.Run"))
                c.Emit(OpCodes.Call, typeof(Hooks).GetMethod(nameof(BoostLevel)));
        }

        public static float BoostLevel(float level) => level + levelBoost;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RecalculateStatsAPI_GetStatCoefficients(CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args)
        {
            args.cooldownMultAdd += cooldownScalingPerStage * (Run.instance.stageClearCount + 1);
        }
    }
}
