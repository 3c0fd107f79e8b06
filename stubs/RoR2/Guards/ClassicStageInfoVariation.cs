// Stand-in for the game's RoR2.ClassicStageInfoVariation: another interactable pool for the
// stage, swapped with the stage's own.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class ClassicStageInfoVariation : MonoBehaviour
    {
        public DccsPool interactableDccsPool;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwapCSIValuesWithSelf()
        {
            var stageInfo = GetComponent<ClassicStageInfo>();
            (stageInfo.interactableDccsPool, interactableDccsPool) = (interactableDccsPool, stageInfo.interactableDccsPool);
        }
    }
}
