// Stand-in for the game's HUD skill slot (RoR2.UI.SkillIcon): the skill it shows.
using UnityEngine;

namespace RoR2.UI
{
    public partial class SkillIcon : MonoBehaviour
    {
        public GenericSkill targetSkill;
    }
}
