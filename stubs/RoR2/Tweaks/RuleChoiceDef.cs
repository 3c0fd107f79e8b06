// Stand-in for the game's lobby rule choice (RoR2.RuleChoiceDef): its name, the title the lobby
// shows for it, whether the lobby leaves it out by default, and its artifact.
using System;

namespace RoR2
{
    public partial class RuleChoiceDef
    {
        public string localName;
        public string tooltipNameToken;
        public Func<RuleChoiceDef, string> getTooltipName = choice => choice.tooltipNameToken;
        public bool excludeByDefault;
        public ArtifactIndex artifactIndex = ArtifactIndex.None;
    }
}
