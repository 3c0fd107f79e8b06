// Stand-in for the Shaman mod's characters (ShamanMod.Modules.Characters.CharacterBase) and its
// plug-in, which builds the Shaman and its Acolyte summon when it wakes.
using System.Runtime.CompilerServices;
using BepInEx;
using RoR2;
using UnityEngine;

namespace ShamanMod.Modules.Characters
{
    public class CharacterBase
    {
        public BodyInfo bodyInfo;
        public string modelName;
        public CustomRendererInfo[] customRendererInfos;
        public GameObject bodyPrefab;
        public CharacterModel characterModel;

        public void Initialize()
        {
            bodyPrefab = Prefabs.CreateBodyPrefab(modelName, customRendererInfos[0].childName, bodyInfo);
            InitializeCharacterModel();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeCharacterModel() => characterModel = Prefabs.SetupCharacterModel(bodyPrefab, customRendererInfos);
    }
}

namespace ShamanMod
{
    public class ShamanPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            foreach (var name in new[] { "Shaman", "Acolyte" })
            {
                new Modules.Characters.CharacterBase
                {
                    bodyInfo = new Modules.BodyInfo { bodyName = name + "Body" },
                    modelName = "mdl" + name,
                    customRendererInfos = new[] { new Modules.CustomRendererInfo { childName = name + "Mesh" } },
                }.Initialize();
            }
        }
    }
}
