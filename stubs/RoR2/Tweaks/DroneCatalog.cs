// Stand-in for the game's drone catalog (RoR2.DroneCatalog): this game registers no drone defs.
namespace RoR2
{
    public static partial class DroneCatalog
    {
        public static DroneDef[] allDroneDefs { get; private set; } = new DroneDef[0];
    }
}
