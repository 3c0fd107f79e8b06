// Stand-in for the game's team catalog (RoR2.TeamCatalog): each team's definition.
using System.Collections.Generic;

namespace RoR2
{
    public static partial class TeamCatalog
    {
        private static readonly Dictionary<TeamIndex, TeamDef> teamDefs = new Dictionary<TeamIndex, TeamDef>
        {
            { TeamIndex.Neutral, new TeamDef { softCharacterLimit = 40 } },
            { TeamIndex.Player, new TeamDef { softCharacterLimit = 40 } },
            { TeamIndex.Monster, new TeamDef { softCharacterLimit = 40 } },
            { TeamIndex.Lunar, new TeamDef { softCharacterLimit = 40 } },
            { TeamIndex.Void, new TeamDef { softCharacterLimit = 40 } },
        };

        public static TeamDef GetTeamDef(TeamIndex teamIndex) => teamDefs.TryGetValue(teamIndex, out var def) ? def : null;
    }
}
