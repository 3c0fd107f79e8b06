// Stand-in for the game's HUD (RoR2.UI.HUD): each frame it follows the body of the player, whose
// health and skills it shows.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.UI
{
    public partial class HUD : MonoBehaviour
    {
        public GameObject targetBodyObject { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update() => targetBodyObject = CharacterBody.readOnlyInstancesList.FirstOrDefault(b => b.isPlayerControlled)?.gameObject;
    }
}
