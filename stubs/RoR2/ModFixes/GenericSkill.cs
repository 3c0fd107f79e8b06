// Stand-in for the game's body parts (RoR2.GenericSkill, RoR2.Skills.SkillDef, RoR2.EquipmentSlot):
// the skill a slot holds and the equipment a body carries.
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public partial class GenericSkill : MonoBehaviour
    {
        public SkillDef skillDef { get; set; }
    }

    public partial class EquipmentSlot : MonoBehaviour
    {
        public EquipmentIndex equipmentIndex => inventory ? inventory.currentEquipmentIndex : EquipmentIndex.None;
    }
}

namespace RoR2.Skills
{
    public partial class SkillDef : ScriptableObject { }
}
