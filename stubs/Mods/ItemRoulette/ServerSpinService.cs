// Stand-in for ItemRoulette's spins (ItemRoulette.Core.ServerSpinService): a paid spin takes its
// cost from the spinner's own money only.
using System.Runtime.CompilerServices;
using RoR2;

namespace ItemRoulette.Core
{
    public static class ServerSpinService
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ExecuteSpinOnServer(CharacterMaster master, uint cost)
        {
            if (master.money < cost) return false;
            master.money -= cost;
            return true;
        }
    }
}
