// Stand-in for PlayerRespawnSystem's plug-in (PlayerRespawnSystem.PlayerRespawnSystemPlugin): at
// every run's Awake it adds a new respawn system to its own GameObject (not in Simulacrum, which
// has respawns of its own), and at every run's end it destroys it. Its fault: the system's hooks
// come out and go in again at every run boundary.
using System.Runtime.CompilerServices;
using BepInEx;
using RoR2;

namespace PlayerRespawnSystem
{
    public class PlayerRespawnSystemPlugin : BaseUnityPlugin
    {
        private PlayerRespawnSystem playerRespawnSystem;

        private void Awake()
        {
            On.RoR2.Run.Awake += Run_Awake;
            On.RoR2.Run.OnDestroy += Run_OnDestroy;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Run_Awake(On.RoR2.Run.orig_Awake orig, Run self)
        {
            orig(self);
            if (self is InfiniteTowerRun) return;
            playerRespawnSystem = gameObject.AddComponent<PlayerRespawnSystem>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Run_OnDestroy(On.RoR2.Run.orig_OnDestroy orig, Run self)
        {
            Destroy(playerRespawnSystem);
            orig(self);
        }
    }
}
