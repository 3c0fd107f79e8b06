// Stand-in for the game's projectile controller (RoR2.Projectile.ProjectileController): the
// projectile's ghost (its visible model) is given by its Addressables address; ghostPrefab, where
// older code looks for it, stays empty.
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2.Projectile
{
    public partial class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab;
        public AssetReference ghostPrefabAddress;
    }
}
