// Stand-in for the game's artifact definition (RoR2.ArtifactDef): an
// artifact's name token and its index in the catalog.
using UnityEngine;

namespace RoR2
{
    public partial class ArtifactDef : ScriptableObject
    {
        public string nameToken;
        public ArtifactIndex artifactIndex = ArtifactIndex.None;
    }
}
