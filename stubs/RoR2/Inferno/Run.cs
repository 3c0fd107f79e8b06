// Stand-in for the game's run (RoR2.Run), the members Inferno and PlayerRespawnSystem reach: the
// run's difficulty, and the ambient level, which the level cap limits.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class Run
    {
        public static int levelCap = 99;

        public DifficultyIndex selectedDifficulty { get; set; } = DifficultyIndex.Normal;

        public float ambientLevel;

        // The run's physics tick recomputes the ambient level as the run goes on.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate() => RecalculateDifficultyCoefficent();

        // Inferno's Level and Difficulty Boost edits this method's IL.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RecalculateDifficultyCoefficent() => ambientLevel = Mathf.Min(1f + GetRunStopwatch() / 60f, levelCap);
    }
}
