// Stand-in for the game's difficulties (RoR2.DifficultyIndex); mods add theirs after Count.
namespace RoR2
{
    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard, Count }
}
