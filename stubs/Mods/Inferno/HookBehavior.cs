// Stand-in for Inferno's HookBehavior (Inferno.Skill_Misc): adds and takes out its Mithrix hooks,
// its level boost and its cooldown scaling.
// Its faults: every run start adds the hooks again; every run end adds the pillar reset hook
// (CleanupPillar) once more, and adds the dash hook where it means to remove it.
using System.Runtime.CompilerServices;
using R2API;

namespace Inferno.Skill_Misc
{
    public static class HookBehavior
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyHooks()
        {
            On.EntityStates.BrotherMonster.WeaponSlam.OnEnter -= Hooks.CleanupPillar;
            On.EntityStates.BrotherMonster.WeaponSlam.OnEnter += Hooks.WeaponSlam;
            On.EntityStates.BrotherMonster.SlideIntroState.OnEnter += Hooks.SlideIntro;
            IL.RoR2.Run.RecalculateDifficultyCoefficent += Hooks.Ambient;
            RecalculateStatsAPI.GetStatCoefficients += Hooks.RecalculateStatsAPI_GetStatCoefficients;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UndoHooks()
        {
            IL.RoR2.Run.RecalculateDifficultyCoefficent -= Hooks.Ambient;
            RecalculateStatsAPI.GetStatCoefficients -= Hooks.RecalculateStatsAPI_GetStatCoefficients;
            On.EntityStates.BrotherMonster.WeaponSlam.OnEnter -= Hooks.WeaponSlam;
            On.EntityStates.BrotherMonster.SlideIntroState.OnEnter += Hooks.SlideIntro;
            On.EntityStates.BrotherMonster.WeaponSlam.OnEnter += Hooks.CleanupPillar;
        }
    }
}
