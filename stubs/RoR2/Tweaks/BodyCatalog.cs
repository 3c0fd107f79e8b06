// Stand-in for the game's body catalog (RoR2.BodyCatalog): the game's body prefabs by name,
// built when the catalog is first read, among them the Acolyte with its transformed form.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public static partial class BodyCatalog
    {
        private static readonly List<GameObject> bodyPrefabs = new List<GameObject> { AcolyteBody() };

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.Find(b => b.name == bodyName);

        // A prefab never runs, so it is kept inactive.
        private static GameObject AcolyteBody()
        {
            var prefab = new GameObject("AcolyteBody");
            prefab.SetActive(false);
            var body = prefab.AddComponent<CharacterBody>();
            body.baseAttackSpeed = 1f;
            body.levelAttackSpeed = 0.02f;
            prefab.AddComponent<AcolyteBodySwapController>().baseAttackSpeed = 1f;
            return prefab;
        }
    }
}
