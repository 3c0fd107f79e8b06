// Stand-in for the game's scene director (RoR2.SceneDirector): the stage's spawner, whose
// interactable selection each onGenerateInteractableCardSelection handler may change.
using System;
using UnityEngine;

namespace RoR2
{
    public partial class SceneDirector : MonoBehaviour
    {
        public static event Action<SceneDirector, DirectorCardCategorySelection> onGenerateInteractableCardSelection;

        // Hands the stage's interactable cards to the handlers before the stage picks from them.
        public void GenerateInteractableCardSelection(DirectorCardCategorySelection selection)
        {
            onGenerateInteractableCardSelection?.Invoke(this, selection);
        }
    }
}
