// Stand-in for EnemiesReturns' Swift death state (EnemiesReturns.ModdedEntityStates.Swift.DeathState).
// Its faults: the impact effect's load callback releases its Addressables handle right after
// storing the prefab, which unloads it; and the falling corpse counts as landed only after the
// impact effect spawned, so an effect that throws throws again every tick.
using System.Runtime.CompilerServices;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace EnemiesReturns.ModdedEntityStates.Swift
{
    public class DeathState : EntityState
    {
        public static GameObject impactEffect;
        private bool wasGrounded;

        static DeathState()
        {
            Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Beetle/BeetleGuardGroundSlam.prefab").Completed += handle =>
            {
                impactEffect = handle.Result;
                Addressables.Release(handle);
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!wasGrounded)
            {
                EffectManager.SimpleEffect(impactEffect, outer.transform.position, Quaternion.identity, true);
                wasGrounded = true;
            }
        }
    }
}
