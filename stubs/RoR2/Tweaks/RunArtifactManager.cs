// Stand-in for the game's run artifacts (RoR2.RunArtifactManager): which artifacts the server
// has switched on for the run, told to every listener as each one goes on or off.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class RunArtifactManager : MonoBehaviour
    {
        public static event Action<RunArtifactManager, ArtifactDef> onArtifactEnabledGlobal;
        public static event Action<RunArtifactManager, ArtifactDef> onArtifactDisabledGlobal;

        public static RunArtifactManager instance { get; private set; }

        private readonly HashSet<ArtifactDef> enabledArtifacts = new HashSet<ArtifactDef>();

        private void Awake() => instance = this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetArtifactEnabledServer(ArtifactDef artifactDef, bool newEnabled)
        {
            bool changed = newEnabled ? enabledArtifacts.Add(artifactDef) : enabledArtifacts.Remove(artifactDef);
            if (changed) (newEnabled ? onArtifactEnabledGlobal : onArtifactDisabledGlobal)?.Invoke(this, artifactDef);
        }

        public bool IsArtifactEnabled(ArtifactDef artifactDef) => enabledArtifacts.Contains(artifactDef);
    }
}
