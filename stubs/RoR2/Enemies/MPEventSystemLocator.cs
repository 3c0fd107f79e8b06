// Stand-in for the game's UI input locator (RoR2.UI.MPEventSystemLocator), which key labels
// under it read their player's input from.
using UnityEngine;

namespace RoR2.UI
{
    public partial class MPEventSystemLocator : MonoBehaviour { }
}
