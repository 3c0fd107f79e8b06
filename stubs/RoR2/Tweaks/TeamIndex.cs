// Stand-in for the game's team index (RoR2.TeamIndex).
namespace RoR2
{
    public enum TeamIndex { None = -1, Neutral, Player, Monster, Lunar, Void }
}
