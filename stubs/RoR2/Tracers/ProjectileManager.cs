// Stand-in for the game's projectile firing (RoR2.Projectile.ProjectileManager, FireProjectileInfo,
// the projectile's owner on RoR2.Projectile.ProjectileController) and a skill state that fires one
// as it is entered (EntityStates.GenericProjectileBaseState).
using System.Runtime.CompilerServices;
using RoR2.Projectile;
using UnityEngine;

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public GameObject owner;
    }

    public partial class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
    }

    // The one manager every projectile is fired through.
    public partial class ProjectileManager : MonoBehaviour
    {
        public static ProjectileManager instance;

        private void OnEnable() => instance = this;

        // A copy of the prefab where the info says, owned by its owner.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            var projectile = Object.Instantiate(fireProjectileInfo.projectilePrefab);
            projectile.transform.position = fireProjectileInfo.position;
            projectile.GetComponent<ProjectileController>().owner = fireProjectileInfo.owner;
        }
    }
}

namespace EntityStates
{
    public partial class GenericProjectileBaseState : EntityState
    {
        public GameObject projectilePrefab;

        public override void OnEnter()
        {
            base.OnEnter();
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = projectilePrefab, position = outer.transform.position, owner = outer.gameObject });
        }
    }
}
