// Stand-in for the game's RoR2.CharacterBody: a body whose stats are rebuilt on its physics tick
// whenever something marked them dirty.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class CharacterBody : MonoBehaviour
    {
        public bool statsDirty;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            if (statsDirty) RecalculateStats();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            statsDirty = false;
        }
    }
}
