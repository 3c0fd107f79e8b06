// Stand-in for the game's instance lists (RoR2.InstanceTracker) and the projectiles that list
// themselves there (RoR2.Projectile.ProjectileController).
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public static partial class InstanceTracker
    {
        private static class Of<T>
        {
            public static readonly List<T> list = new List<T>();
        }

        public static void Add<T>(T instance) => Of<T>.list.Add(instance);

        public static void Remove<T>(T instance) => Of<T>.list.Remove(instance);

        public static List<T> GetInstancesList<T>() => Of<T>.list;
    }
}

namespace RoR2.Projectile
{
    public partial class ProjectileController : MonoBehaviour
    {
        private void OnEnable() => InstanceTracker.Add(this);

        private void OnDisable() => InstanceTracker.Remove(this);
    }
}
