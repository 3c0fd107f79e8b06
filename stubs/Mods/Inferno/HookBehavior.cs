// Stand-in for Inferno's HookBehavior (Inferno.Skill_Misc): adds and takes out its Mithrix hooks.
// Its faults: every run start adds the hooks again; every run end adds the pillar reset hook
// (CleanupPillar) once more, and adds the dash hook where it means to remove it.
using System.Runtime.CompilerServices;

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
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UndoHooks()
        {
            On.EntityStates.BrotherMonster.WeaponSlam.OnEnter -= Hooks.WeaponSlam;
            On.EntityStates.BrotherMonster.SlideIntroState.OnEnter += Hooks.SlideIntro;
            On.EntityStates.BrotherMonster.WeaponSlam.OnEnter += Hooks.CleanupPillar;
        }
    }
}
