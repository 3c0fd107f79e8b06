// Stand-in for the GeneticArtifact mod: as it loads it adds the Artifact of Genetics
// (GENETIC_ARTIFACT_NAME_TOKEN) to the game's artifacts, so the lobby offers it and a vote can
// switch it on.
using BepInEx;
using RoR2;
using UnityEngine;

namespace GeneticArtifact
{
    public class GeneticArtifactPlugin : BaseUnityPlugin
    {
        public static ArtifactDef Genetics;

        private void Awake()
        {
            Genetics = ScriptableObject.CreateInstance<ArtifactDef>();
            Genetics.name = "Genetics";
            Genetics.nameToken = "GENETIC_ARTIFACT_NAME_TOKEN";
            ArtifactCatalog.AddArtifactDef(Genetics);
        }
    }
}
