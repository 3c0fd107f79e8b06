// Stand-in for the game's teams (RoR2.TeamIndex, RoR2.TeamComponent, RoR2.TeamCatalog,
// RoR2.TeamDef): who is on which team, and each team's soft limit of members alive.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex { None = -1, Neutral, Player, Monster, Lunar, Void }

    public partial class TeamDef
    {
        public int softCharacterLimit = 40;
    }

    public static partial class TeamCatalog
    {
        private static readonly Dictionary<TeamIndex, TeamDef> teamDefs = new Dictionary<TeamIndex, TeamDef>();

        public static TeamDef GetTeamDef(TeamIndex teamIndex)
        {
            if (teamIndex == TeamIndex.None) return null;
            if (!teamDefs.TryGetValue(teamIndex, out var def)) teamDefs[teamIndex] = def = new TeamDef();
            return def;
        }
    }

    // A member counts for its team from the moment it is given one until it is destroyed.
    public partial class TeamComponent : MonoBehaviour
    {
        private static readonly Dictionary<TeamIndex, List<TeamComponent>> members = new Dictionary<TeamIndex, List<TeamComponent>>();
        private TeamIndex team = TeamIndex.None;

        public TeamIndex teamIndex
        {
            get => team;
            set { Members(team).Remove(this); team = value; if (value != TeamIndex.None) Members(value).Add(this); }
        }

        private static List<TeamComponent> Members(TeamIndex teamIndex)
        {
            if (!members.TryGetValue(teamIndex, out var list)) members[teamIndex] = list = new List<TeamComponent>();
            return list;
        }

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex) => Members(teamIndex).AsReadOnly();

        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            var component = gameObject ? gameObject.GetComponent<TeamComponent>() : null;
            return component ? component.teamIndex : TeamIndex.None;
        }

        private void OnDestroy() => Members(team).Remove(this);
    }
}
