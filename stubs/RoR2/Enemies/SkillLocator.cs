// Stand-in for the game's skill locator (RoR2.SkillLocator): a body's skills by slot.
using UnityEngine;

namespace RoR2
{
    public partial class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
    }
}
