// Stand-in for the game's application start (RoR2.RoR2Application): once the mods have loaded,
// the lobby rules are built.
using System.Runtime.CompilerServices;

namespace RoR2
{
    public partial class RoR2Application
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake() => RuleCatalog.Init();
    }
}
