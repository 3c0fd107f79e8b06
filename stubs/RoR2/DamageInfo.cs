// Stand-in for the game's hit description (RoR2.DamageInfo) and the types it carries: the
// damage-type combination, the proc chain and the damage-over-time index.
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public partial class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public bool crit;
        public Vector3 position;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
    }

    public partial struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        {
            this.damageType = damageType;
            this.damageTypeExtended = damageTypeExtended;
            this.damageSource = damageSource;
        }
    }

    [System.Flags]
    public enum DamageType : uint { Generic = 0, FallDamage = 1 }

    [System.Flags]
    public enum DamageTypeExtended : uint { Generic = 0 }

    public enum DamageSource { NoneSpecified = 0, Primary = 1 }

    // The procs a hit already set off, one bit each, written as "(1, 4)".
    public partial struct ProcChainMask
    {
        public ulong mask;

        public override string ToString()
        {
            ulong set = mask;
            return "(" + string.Join(", ", Enumerable.Range(0, 64).Where(i => (set & (1UL << i)) != 0)) + ")";
        }
    }
}
