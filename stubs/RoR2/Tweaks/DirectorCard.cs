// Stand-in for the game's director card (RoR2.DirectorCard): a spawn card with its weight and
// the cleared stages it needs.
namespace RoR2
{
    public partial class DirectorCard
    {
        public SpawnCard spawnCard;
        public int selectionWeight;
        public int minimumStageCompletions;

        public SpawnCard GetSpawnCard() => spawnCard;

        public bool IsAvailable() => (Run.instance ? Run.instance.stageClearCount : 0) >= minimumStageCompletions;
    }
}
