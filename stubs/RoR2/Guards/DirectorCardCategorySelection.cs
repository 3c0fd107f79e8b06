// Stand-in for the game's RoR2.DirectorCardCategorySelection: the spawn cards a stage may pick
// from (an asset; only its being there matters to the pools here).
using UnityEngine;

namespace RoR2
{
    public partial class DirectorCardCategorySelection : ScriptableObject { }
}
