// Stand-in for the game's Simulacrum run (RoR2.InfiniteTowerRun), a game mode of its own.
namespace RoR2
{
    public partial class InfiniteTowerRun : Run { }
}
