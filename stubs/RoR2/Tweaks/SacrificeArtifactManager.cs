// Stand-in for Artifact of Sacrifice (RoR2.Artifacts.SacrificeArtifactManager): it keeps the
// flagged interactables off each stage, and a kill rolls for an item drop.
using System.Linq;
using System.Runtime.CompilerServices;

namespace RoR2.Artifacts
{
    public static partial class SacrificeArtifactManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnGenerateInteractableCardSelection(SceneDirector sceneDirector, DirectorCardCategorySelection dccs)
        {
            for (int i = 0; i < dccs.categories.Length; i++)
                dccs.categories[i].cards = dccs.categories[i].cards
                    .Where(card => !(card.GetSpawnCard() is InteractableSpawnCard isc && isc.skipSpawnWhenSacrificeArtifactEnabled)).ToArray();
        }

        // One roll of 5% per enemy killed, with the killer's luck.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnServerCharacterDeath(DamageReport damageReport)
        {
            var victim = damageReport.victimMaster;
            if (!victim || victim.teamIndex == TeamIndex.Player) return;
            var attacker = damageReport.attackerMaster;
            if (Util.CheckRoll(5f, attacker ? attacker.luck : 0f, attacker))
                PickupDropletController.CreatePickupDroplet(victim.transform.position);
        }
    }
}
