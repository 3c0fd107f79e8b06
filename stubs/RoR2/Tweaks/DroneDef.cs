// Stand-in for the game's drone definition (RoR2.DroneDef): a drone's body prefabs.
using UnityEngine;

namespace RoR2
{
    public partial class DroneDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public GameObject remoteOpBody;
    }
}
