// Stand-in for the game's character masters (RoR2.CharacterMaster): what controls a body; only
// named here, as a minion's owner in a damage report.
using UnityEngine;

namespace RoR2
{
    public partial class CharacterMaster : MonoBehaviour { }
}
