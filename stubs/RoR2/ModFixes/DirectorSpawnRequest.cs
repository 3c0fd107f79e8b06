// Stand-in for the game's spawn request (RoR2.DirectorSpawnRequest): the team a spawn is made
// for, where it overrides the spawner's.
namespace RoR2
{
    public partial class DirectorSpawnRequest
    {
        public TeamIndex? teamIndexOverride;
    }
}
