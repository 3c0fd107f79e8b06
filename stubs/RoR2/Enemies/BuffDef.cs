// Stand-in for the game's buff definitions (RoR2.BuffDef, RoR2.RoR2Content.Buffs): the REX flower's
// root, Entangle.
using UnityEngine;

namespace RoR2
{
    public partial class BuffDef : ScriptableObject { }

    public static partial class RoR2Content
    {
        public static partial class Buffs
        {
            public static BuffDef Entangle = ScriptableObject.CreateInstance<BuffDef>();
        }
    }
}
