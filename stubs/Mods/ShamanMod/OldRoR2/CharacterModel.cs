// Stand-in for the game's character model before 1.5.0 (RoR2.CharacterModel), where
// invisibilityCount was a field.
using UnityEngine;

namespace RoR2
{
    public class CharacterModel : MonoBehaviour
    {
        public int invisibilityCount;
    }
}
