// Stand-in for the Inferno mod's plug-in (Inferno.Main): a difficulty of its own, whose enemy
// skill hooks it adds at every Inferno run start and takes out at every run end.
using BepInEx;
using RoR2;

namespace Inferno
{
    public class Main : BaseUnityPlugin
    {
        // The index Inferno's difficulty gets when it is added after the game's own.
        public static DifficultyIndex InfernoDiffIndex = DifficultyIndex.Count;

        public static bool IsInferno(DifficultyIndex difficulty) => difficulty == InfernoDiffIndex;

        private void Awake()
        {
            Run.onRunStartGlobal += run => { if (IsInferno(run.selectedDifficulty)) Skill_Misc.HookBehavior.ApplyHooks(); };
            Run.onRunDestroyGlobal += run => Skill_Misc.HookBehavior.UndoHooks();
        }
    }
}
