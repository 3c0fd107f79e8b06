// Stand-in for the game's damage over time (RoR2.DotController): the index a hit names, none here.
using UnityEngine;

namespace RoR2
{
    public partial class DotController : MonoBehaviour
    {
        public enum DotIndex { None = -1 }
    }
}
