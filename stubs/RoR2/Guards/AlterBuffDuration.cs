// Stand-in for the game's RoR2.AlterBuffDuration: a body's multiplier on how long states and
// buffs put on it last.
using UnityEngine;

namespace RoR2
{
    public partial class AlterBuffDuration : MonoBehaviour
    {
        public float durationMultiplier = 1f;
    }
}
