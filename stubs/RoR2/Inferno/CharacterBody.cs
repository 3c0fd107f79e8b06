// Stand-in for the game's character body (RoR2.CharacterBody): here only the sender of the stat
// hooks.
using UnityEngine;

namespace RoR2
{
    public partial class CharacterBody : MonoBehaviour { }
}
