// Stand-in for the game's character model (RoR2.CharacterModel) since game 1.5.0, where
// invisibilityCount is a property.
using UnityEngine;

namespace RoR2
{
    public partial class CharacterModel : MonoBehaviour
    {
        public int invisibilityCount { get; set; }
    }
}
