// Stand-in for the game's RoR2.Util: its sound helper.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public static partial class Util
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static uint PlaySound(string soundString, GameObject gameObject) => AkSoundEngine.PostEvent(soundString, gameObject);
    }
}
