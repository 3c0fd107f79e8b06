// Stand-in for the game's effect spawner (RoR2.EffectManager): an instance of the effect's prefab
// at the given place.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public static partial class EffectManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit)
        {
            var effect = Object.Instantiate(effectPrefab);
            effect.transform.position = position;
            effect.transform.rotation = rotation;
        }
    }
}
