// Stand-in for the game's run artifacts (RoR2.RunArtifactManager): which artifacts the server
// has switched on for the run.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class RunArtifactManager : MonoBehaviour
    {
        private readonly HashSet<ArtifactDef> enabledArtifacts = new HashSet<ArtifactDef>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetArtifactEnabledServer(ArtifactDef artifactDef, bool newEnabled)
        {
            if (newEnabled) enabledArtifacts.Add(artifactDef);
            else enabledArtifacts.Remove(artifactDef);
        }

        public bool IsArtifactEnabled(ArtifactDef artifactDef) => enabledArtifacts.Contains(artifactDef);
    }
}
