// Stand-in for the game's artifact index (RoR2.ArtifactIndex): an artifact's place in the catalog.
namespace RoR2
{
    public enum ArtifactIndex { None = -1 }
}
