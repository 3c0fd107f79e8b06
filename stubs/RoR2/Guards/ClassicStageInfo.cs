// Stand-in for the game's RoR2.ClassicStageInfo: a stage's interactable pool, taken at Awake from
// the stage's variant when it has one, or swapped in later by SetInteractableDCCSP.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class ClassicStageInfo : MonoBehaviour
    {
        public DccsPool interactableDccsPool;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            var variation = GetComponent<ClassicStageInfoVariation>();
            if (variation) variation.SwapCSIValuesWithSelf();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetInteractableDCCSP(DccsPool dccsPool) => interactableDccsPool = dccsPool;
    }
}
