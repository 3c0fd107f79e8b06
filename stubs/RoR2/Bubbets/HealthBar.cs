// Stand-in for the game's RoR2.HealthBar and RoR2.HealthBarStyle: game 1.5.0 gives a
// health bar's style through the property HealthBar.style.
using UnityEngine;

namespace RoR2
{
    public partial class HealthBarStyle : ScriptableObject
    {
        public BarStyle barrierBarStyle;
        public BarStyle lowHealthOverStyle;

        public struct BarStyle
        {
            public bool enabled;
            public float sizeDelta;
        }
    }

    public partial class HealthBar : MonoBehaviour
    {
        public HealthBarStyle style { get; set; }
    }
}
