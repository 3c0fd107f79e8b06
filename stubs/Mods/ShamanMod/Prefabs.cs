// Stand-in for the Shaman mod's prefab builder (ShamanMod.Modules.Prefabs): each body's prefab with
// its model, registered in the mod's content. Its faults on game 1.5.0: its summon is named
// AcolyteBody like the game's own, and SetupCharacterModel stores CharacterModel.invisibilityCount
// as the field it was, which throws MissingFieldException.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace ShamanMod.Modules
{
    public class BodyInfo
    {
        public string bodyName;
    }

    public class CustomRendererInfo
    {
        public string childName;
        public GameObject renderer;
    }

    public static class Prefabs
    {
        public static readonly List<GameObject> bodyPrefabs = new List<GameObject>();

        // The body, with its model under it and the model's mesh under that.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject CreateBodyPrefab(string modelName, string meshName, BodyInfo bodyInfo)
        {
            var prefab = new GameObject(bodyInfo.bodyName);
            var model = new GameObject(modelName);
            model.transform.SetParent(prefab.transform);
            new GameObject(meshName).transform.SetParent(model.transform);
            bodyPrefabs.Add(prefab);
            return prefab;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static CharacterModel SetupCharacterModel(GameObject prefab) => SetupCharacterModel(prefab, new CustomRendererInfo[0]);

        // A renderer whose child is missing is skipped with a warning.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static CharacterModel SetupCharacterModel(GameObject prefab, CustomRendererInfo[] rendererInfos)
        {
            Transform model = prefab.transform.GetChild(0);
            CharacterModel characterModel = model.GetComponent<CharacterModel>();
            if (!characterModel) characterModel = model.gameObject.AddComponent<CharacterModel>();
            characterModel.invisibilityCount = 0;
            foreach (CustomRendererInfo info in rendererInfos)
            {
                try
                {
                    info.renderer = model.Find(info.childName).gameObject;
                }
                catch (NullReferenceException)
                {
                    Debug.LogWarning("ShamanMod: no renderer " + info.childName + " on " + prefab.name);
                }
            }
            return characterModel;
        }
    }
}
