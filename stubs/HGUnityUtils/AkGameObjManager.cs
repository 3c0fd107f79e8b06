// Stand-in for the game's HG.AkGameObjManager, which unregisters a destroyed sound emitter from
// the sound engine a little later; the emitter (AkGameObj) calls it as its object is destroyed.
// The sound engine stand-in keeps no emitters, so there is nothing to unregister; as in the game,
// no sound is stopped.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace HG
{
    public static class AkGameObjManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UnregisterDelayed(GameObject gameObject) { }
    }
}
