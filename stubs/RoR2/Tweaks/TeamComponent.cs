// Stand-in for the game's team membership (RoR2.TeamComponent): the team of an object and each
// team's live members.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public partial class TeamComponent : MonoBehaviour
    {
        private static readonly Dictionary<TeamIndex, List<TeamComponent>> members = new Dictionary<TeamIndex, List<TeamComponent>>();
        private TeamIndex team = TeamIndex.None;

        // A member counts for its team from the moment it is given one.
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
