// Stand-in for the game's combat director (RoR2.CombatDirector): a spawner that earns its
// credits at creditMultiplier from its Awake on.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class CombatDirector : MonoBehaviour
    {
        public float creditMultiplier = 1f;

        // The director starts here with the multiplier it was given.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake() { }
    }
}
