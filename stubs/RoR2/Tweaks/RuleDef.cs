// Stand-in for the game's lobby rule (RoR2.RuleDef): its global name and its choices.
using System.Collections.Generic;

namespace RoR2
{
    public partial class RuleDef
    {
        public string globalName;
        public List<RuleChoiceDef> choices = new List<RuleChoiceDef>();
    }
}
