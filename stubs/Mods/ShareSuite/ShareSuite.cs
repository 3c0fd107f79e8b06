// Stand-in for ShareSuite (its plug-in, ShareSuite.GeneralHooks and ShareSuite.MoneySharingHooks):
// as it loads it hooks the stage's population, where with Artifact of Sacrifice on a Sacrifice
// offset halves interactable credits a second time, and a shared gold pool that paid spins of
// other mods do not reach.
using System.Runtime.CompilerServices;
using BepInEx;
using RoR2;

namespace ShareSuite
{
    [BepInPlugin("com.funkfrog_sipondo.sharesuite", "ShareSuite", "2.9.0")]
    public class ShareSuitePlugin : BaseUnityPlugin
    {
        public static bool MoneyIsShared = true;

        private void Awake() => SceneDirector.onPrePopulateSceneServer += GeneralHooks.OnPrePopulateSceneServer;
    }

    public static class GeneralHooks
    {
        // Stage interactable credits are divided by this.
        private static int _sacrificeOffset = 1;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetSacrificeOffset(int offset) => _sacrificeOffset = offset;

        internal static void OnPrePopulateSceneServer(SceneDirector sceneDirector)
        {
            if (!RunArtifactManager.instance || !RunArtifactManager.instance.IsArtifactEnabled(RoR2Content.Artifacts.Sacrifice)) return;
            SetSacrificeOffset(2);
            sceneDirector.interactableCredit /= _sacrificeOffset;
        }

        public static bool IsMultiplayer() => PlayerCharacterMasterController.instances.Count > 1;
    }

    public static class MoneySharingHooks
    {
        public static int SharedMoneyValue;

        public static bool SharedMoneyEnabled() => ShareSuitePlugin.MoneyIsShared;
    }
}
