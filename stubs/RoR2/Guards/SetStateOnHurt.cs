// Stand-in for the game's RoR2.SetStateOnHurt: freezes and stuns last as long as the body's
// AlterBuffDuration components make them. It gathers those at Start, so a body hit before its
// first frame has none yet and GetModifiedDuration throws.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class SetStateOnHurt : MonoBehaviour
    {
        private AlterBuffDuration[] buffDurationControllers;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() => buffDurationControllers = GetComponents<AlterBuffDuration>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetModifiedDuration(float duration, Type stateType)
        {
            foreach (var controller in buffDurationControllers)
                duration *= controller.durationMultiplier;
            return duration;
        }
    }
}
