// Stand-in for Smite Items' Dagger of Frenzy (Smite_Items.Equipment.DaggerOfFrenzy): while a body's
// primary skill is the dagger's own, its attack speed rises; the check reads the body's skill
// locator and primary skill without a null guard.
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace Smite_Items.Equipment
{
    public class DaggerOfFrenzy
    {
        public SkillDef skillDef { get; } = ScriptableObject.CreateInstance<SkillDef>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyDaggerAttackSpeedBuff(CharacterBody body)
        {
            if (body.skillLocator.primary.skillDef == skillDef)
            {
                body.attackSpeed *= 1.5f;
            }
        }
    }
}
