// Stand-in for the game's item definitions (RoR2.ItemDef, RoR2.RoR2Content.Items): the item an
// Umbra carries, which the stand-in game never loads.
using UnityEngine;

namespace RoR2
{
    public partial class ItemDef : ScriptableObject { }

    public static partial class RoR2Content
    {
        public static partial class Items
        {
            public static ItemDef InvadingDoppelganger;
        }
    }
}
