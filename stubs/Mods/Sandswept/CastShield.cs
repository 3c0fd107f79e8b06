// Stand-in for Sandswept's Theta Construct shield cast (Sandswept.Enemies.ThetaConstruct.CastShield).
// Its fault: a cast whose shield can't be made (no shield prefab) takes no stock, so the skill is
// ready again at once and the cast repeats every tick, and its OnExit then touches the missing
// shield.
using System.Runtime.CompilerServices;
using EntityStates;
using UnityEngine;

namespace Sandswept.Enemies.ThetaConstruct
{
    public class CastShield : EntityState
    {
        public static GameObject shieldPrefab;
        public GameObject shieldInstance;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            if (!isAuthority || !shieldPrefab) return;
            shieldInstance = Object.Instantiate(shieldPrefab, outer.transform);
            skillLocator.primary.DeductStock(1);
        }

        // The shield outlives the cast, so it is let go of the caster.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit()
        {
            shieldInstance.transform.SetParent(null);
            base.OnExit();
        }
    }
}
