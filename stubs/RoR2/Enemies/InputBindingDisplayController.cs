// Stand-in for the game's key label (RoR2.InputBindingDisplayController): the input action whose
// key it shows.
using UnityEngine;

namespace RoR2
{
    public partial class InputBindingDisplayController : MonoBehaviour
    {
        public string actionName;
    }
}
