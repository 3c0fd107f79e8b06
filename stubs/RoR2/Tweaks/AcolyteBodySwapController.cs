// Stand-in for the Acolyte's transformed form (RoR2.AcolyteBodySwapController): the form's own
// base attack speed.
using UnityEngine;

namespace RoR2
{
    public partial class AcolyteBodySwapController : MonoBehaviour
    {
        public float baseAttackSpeed;
    }
}
