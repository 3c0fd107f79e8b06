// Stand-in for the game's readiness flag (RoR2.ResourceAvailability): set once a catalog is built.
namespace RoR2
{
    public partial class ResourceAvailability
    {
        public bool available { get; private set; }

        public void MakeAvailable() => available = true;
    }
}
