// Stand-in for Artifact of Sacrifice (RoR2.Artifacts.SacrificeArtifactManager,
// RoR2.RoR2Content.Artifacts.Sacrifice): while it is on for a run, it halves each stage's
// interactable credits and keeps the flagged interactables off it, and a kill rolls for an item drop.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public static partial class RoR2Content
    {
        public static partial class Artifacts
        {
            public static ArtifactDef Sacrifice = ScriptableObject.CreateInstance<ArtifactDef>();
        }
    }
}

namespace RoR2.Artifacts
{
    public static partial class SacrificeArtifactManager
    {
        // As the game starts: from then on, switching the artifact on or off for a run hooks it to
        // the stage's card selection and to character deaths, or unhooks it.
        internal static void Init()
        {
            RunArtifactManager.onArtifactEnabledGlobal += OnArtifactEnabled;
            RunArtifactManager.onArtifactDisabledGlobal += OnArtifactDisabled;
        }

        private static void OnArtifactEnabled(RunArtifactManager runArtifactManager, ArtifactDef artifactDef)
        {
            if (artifactDef != RoR2Content.Artifacts.Sacrifice) return;
            SceneDirector.onPrePopulateSceneServer += OnPrePopulateSceneServer;
            SceneDirector.onGenerateInteractableCardSelection += OnGenerateInteractableCardSelection;
            GlobalEventManager.onCharacterDeathServer += OnServerCharacterDeath;
        }

        private static void OnArtifactDisabled(RunArtifactManager runArtifactManager, ArtifactDef artifactDef)
        {
            if (artifactDef != RoR2Content.Artifacts.Sacrifice) return;
            SceneDirector.onPrePopulateSceneServer -= OnPrePopulateSceneServer;
            SceneDirector.onGenerateInteractableCardSelection -= OnGenerateInteractableCardSelection;
            GlobalEventManager.onCharacterDeathServer -= OnServerCharacterDeath;
        }

        private static void OnPrePopulateSceneServer(SceneDirector sceneDirector) => sceneDirector.interactableCredit /= 2;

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
