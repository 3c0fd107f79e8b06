// Stand-in for the game's RoR2.ShopTerminalBehavior: a shop terminal (the lunar pools among
// them), whose PreStartClient the network layer calls as it starts on a client.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class ShopTerminalBehavior : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PreStartClient() { }
    }
}
