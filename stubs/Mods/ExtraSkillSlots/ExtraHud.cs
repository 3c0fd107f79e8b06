// Stand-in for ExtraSkillSlots' HUD part (ExtraSkillSlots.ExtraHud, SkillInputDisplaySwitch): on
// its HUD's first frame it builds four extra skill icons, each a copy of the first skill slot's
// background panel, and shows each only while it has a skill. Its fault: a HUD whose slot has no
// SkillBackgroundPanel (a replacement HUD) makes every copy throw, so no extra icon is built.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace ExtraSkillSlots
{
    public class ExtraHud : MonoBehaviour
    {
        public readonly List<SkillIcon> extraSkillIcons = new List<SkillIcon>();

        private void Start()
        {
            var slot = GetComponentInChildren<SkillIcon>();
            for (int i = 1; i <= 4; i++) extraSkillIcons.Add(CopyUISkillSlot("ExtraSkill" + i, slot));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            foreach (var icon in extraSkillIcons)
                if (icon) icon.gameObject.SetActive(icon.targetSkill);
        }

        // The slot's background panel, copied beside the slot, becomes the extra icon, its key
        // label showing the extra skill's action.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private SkillIcon CopyUISkillSlot(string actionName, SkillIcon skillIcon)
        {
            var panel = skillIcon.transform.Find("SkillBackgroundPanel").gameObject;
            var copy = Instantiate(panel, skillIcon.transform.parent);
            var key = copy.GetComponentInChildren<InputBindingDisplayController>();
            if (key) key.actionName = actionName;
            return copy.AddComponent<SkillIcon>();
        }
    }

    // Shows the modifier key's label instead of the extra skill's while the modifier is held.
    public class SkillInputDisplaySwitch : MonoBehaviour
    {
        public GameObject modifierGO;
    }
}
