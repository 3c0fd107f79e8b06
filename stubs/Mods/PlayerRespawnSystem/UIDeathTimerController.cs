// Stand-in for PlayerRespawnSystem's death-timer object (PlayerRespawnSystem.UIDeathTimerController):
// the server's update of all death timers reaches each client, the host's own included, as an RPC.
using System.Runtime.CompilerServices;
using UnityEngine.Networking;

namespace PlayerRespawnSystem
{
    public class UIDeathTimerController : NetworkBehaviour
    {
        public int timerUpdates;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CmdUpdateAllDeathTimers() => SendRPCInternal(nameof(RpcUpdateAllDeathTimers));

        private void RpcUpdateAllDeathTimers() => timerUpdates++;
    }
}
