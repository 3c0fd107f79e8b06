// Stand-in for the game's scene director (RoR2.SceneDirector): the stage's spawner. As the stage
// starts it populates the stage with its interactable credits, which each onPrePopulateSceneServer
// handler may change first; its interactable selection each onGenerateInteractableCardSelection
// handler may change.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class SceneDirector : MonoBehaviour
    {
        public static event Action<SceneDirector> onPrePopulateSceneServer;
        public static event Action<SceneDirector, DirectorCardCategorySelection> onGenerateInteractableCardSelection;

        // The stage's interactable credits, set with the stage.
        public int interactableCredit;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() => PopulateScene();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PopulateScene() => onPrePopulateSceneServer?.Invoke(this);

        // Hands the stage's interactable cards to the handlers before the stage picks from them.
        public void GenerateInteractableCardSelection(DirectorCardCategorySelection selection)
        {
            onGenerateInteractableCardSelection?.Invoke(this, selection);
        }
    }
}
