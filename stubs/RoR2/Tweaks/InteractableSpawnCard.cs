// Stand-in for the game's interactable spawn card (RoR2.InteractableSpawnCard): how Artifact of
// Sacrifice treats the interactable.
namespace RoR2
{
    public partial class InteractableSpawnCard : SpawnCard
    {
        public bool skipSpawnWhenSacrificeArtifactEnabled;
        public float weightScalarWhenSacrificeArtifactEnabled = 1f;
    }
}
