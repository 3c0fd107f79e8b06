// Stand-in for the game's artifact catalog (RoR2.ArtifactCatalog): the artifacts mods add as
// they load, by index.
using System.Collections.Generic;

namespace RoR2
{
    public static partial class ArtifactCatalog
    {
        private static readonly List<ArtifactDef> artifactDefs = new List<ArtifactDef>();

        public static int artifactCount => artifactDefs.Count;

        public static void AddArtifactDef(ArtifactDef artifactDef)
        {
            artifactDef.artifactIndex = (ArtifactIndex)artifactDefs.Count;
            artifactDefs.Add(artifactDef);
        }

        public static ArtifactDef GetArtifactDef(ArtifactIndex artifactIndex) =>
            artifactIndex >= 0 && (int)artifactIndex < artifactDefs.Count ? artifactDefs[(int)artifactIndex] : null;
    }
}
