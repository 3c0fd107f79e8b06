// Stand-in for the game's Mithrix dash state (EntityStates.BrotherMonster.SlideIntroState):
// entering it sets how long the dash's wind-up takes.
using System.Runtime.CompilerServices;

namespace EntityStates.BrotherMonster
{
    public partial class SlideIntroState
    {
        public static float baseDuration = 0.4f;

        public float duration;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnter() => duration = baseDuration;
    }
}
