// Stand-in for the game's application start (RoR2.RoR2Application): once the mods have loaded,
// Artifact of Sacrifice starts listening for its artifact and the lobby rules are built.
using System.Runtime.CompilerServices;

namespace RoR2
{
    public partial class RoR2Application
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            Artifacts.SacrificeArtifactManager.Init();
            RuleCatalog.Init();
        }
    }
}
