// Stand-in for Wwise's AkGameObj as the game ships it: the emitter a GameObject gets when a sound
// is first posted on it. As its object is destroyed, while the object still reads as alive, it
// hands the object to HG.AkGameObjManager to be unregistered a little later.
using UnityEngine;

public class AkGameObj : MonoBehaviour
{
    private void OnDestroy() => HG.AkGameObjManager.UnregisterDelayed(gameObject);
}
