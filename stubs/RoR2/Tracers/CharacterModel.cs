// Stand-in for the game's character model (RoR2.CharacterModel): each frame it works out the
// overlays drawn over its body from the body's state; here one while the body is rooted
// (Entangle).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class CharacterModel : MonoBehaviour
    {
        public CharacterBody body;

        public int activeOverlayCount { get; private set; }

        private void Update() => UpdateOverlays();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateOverlays() => activeOverlayCount = body && body.HasBuff(RoR2Content.Buffs.Entangle) ? 1 : 0;
    }
}
